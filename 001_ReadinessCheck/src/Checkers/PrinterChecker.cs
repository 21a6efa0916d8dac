/*
 * Reports whether the PDF and XPS virtual printers are installed, grading the result as full,
 * partial or failed. CheckAsync lists the installed printer names on a thread-pool task. It counts
 * which of the two names appear as case-insensitive substrings and maps that count to a pass flag,
 * a progress value and a localized message. TryFixAsync changes nothing and always returns a
 * failed fix result, in line with CanFix being false.
 */
using ReadinessCheck.Checkers.Interface;
using ReadinessCheck.Models;
using ReadinessCheck.Resources;
using System;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ReadinessCheck.Checkers
{
    /// <summary>
    /// Checks if both virtual printers ‘Microsoft Print to PDF’ and ‘Microsoft XPS Document Writer’ are installed.
    /// Does <b>not</b> offer a fix .
    /// </summary>
    public class PrinterChecker : IRequirementChecker, IAdminFixRequirement
    {
        /// <summary>
        /// Both names are matched as substrings, so any installed printer whose name contains this
        /// text also counts.
        /// </summary>
        private const string PdfPrinterName = "Microsoft Print to PDF";
        private const string XpsPrinterName = "Microsoft XPS Document Writer";
        private const string InfoLink = "https://learn.microsoft.com/en-us/windows/win32/printdocs/microsoft-xps-document-writer";
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        public string Name => Strings.PrintersVirtualPrinters;
        public string Description => Strings.PrintersChecksIfMicrosoftPrintToPdfAndXpsDocumentWriterAreInstalled;

        public bool CanFix => false;
        public string FixInformationMessage => string.Empty;
        public bool RequiresElevationForFix => false;

        public Task<RequirementCheckModel> CheckAsync(CancellationToken cancellationToken)
        {
            // Passing the token to Task.Run keeps the work from starting if cancellation was
            // already requested; inside the task it is checked only once, before the enumeration.
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Materialized once so both lookups scan the same snapshot of installed printer
                // names.
                var printers = PrinterSettings.InstalledPrinters.Cast<string>().ToList();

                bool pdfFound = printers.Any(p => p.Contains(PdfPrinterName, StringComparison.OrdinalIgnoreCase));
                bool xpsFound = printers.Any(p => p.Contains(XpsPrinterName, StringComparison.OrdinalIgnoreCase));

                // Each bool becomes 0 or 1, so found ranges from 0 to 2; with only the PDF printer
                // present it is 1 + 0 = 1.
                int found = Convert.ToInt32(pdfFound) + Convert.ToInt32(xpsFound);

                string message;
                int progress = 0;
                bool passed;

                if (found == 2)
                {
                    passed = true;
                    progress = 100;
                    message = Strings.PrintersBothMicrosoftPrintToPdfAndXpsDocumentWriterAreInstalled;
                    Logger.Info("[CHECKER] PrinterChecker both printers located");
                }
                else if (found == 1)
                {
                    // One printer is enough to pass, and the lower progress value of 75 marks the
                    // result as partial.
                    passed = true;
                    progress = 75;
                    // Exactly one flag is true in this branch, so when pdfFound is false the XPS
                    // printer must be the installed one.
                    string installed = pdfFound ? PdfPrinterName : XpsPrinterName;
                    string missing = pdfFound ? XpsPrinterName : PdfPrinterName;
                    message = string.Format(
                        CultureInfo.CurrentUICulture,
                        Strings.PrintersIsInstalledButTheOtherIsMissing,
                        installed, missing);
                    Logger.Info(CultureInfo.InvariantCulture, "[CHECKER] PrinterChecker one printer found. Installed: {0}. Missing: {1}", installed, missing);
                }
                else
                {
                    // Fails only when neither printer name matched.
                    passed = false;
                    progress = 0;
                    message = string.Format(
                        CultureInfo.CurrentUICulture,
                        Strings.PrintersNeitherMicrosoftPrintToPdfNorXpsDocumentWriterAreInstalled,
                        PdfPrinterName, XpsPrinterName);
                    Logger.Info(CultureInfo.InvariantCulture, "[CHECKER] PrinterChecker no printer found. Missing: {0}, {1}", PdfPrinterName, XpsPrinterName);
                }

                return new RequirementCheckModel
                {
                    Passed = passed,
                    Message = message,
                    Progress = progress
                };
            }, cancellationToken);
        }

        public Task<FixResultModel> TryFixAsync()
        {
            // no fix logic
            return Task.FromResult(FixResultModel.Fail(Strings.MainFormCouldNotApplyFix));
        }
    }
}
