/*
 * Prints the settings of one WCF binding. It loads the binding by name from a config file through
 * CTWCFConfig.GetBinding and writes the text from CTWCFUtils.GetWCFBindingInfo. It exits with 1
 * when the binding is not found and 0 otherwise.
 */
using System;
using System.IO;
using System.ServiceModel.Channels;
using CommonTools40;

namespace BindingInfoExample
{
    // Usage: BindingInfoExample.exe [configFile] [bindingName]
    //        (default: bindings.config beside the program, binding LargeTcp)
    class Program
    {
        private static int Main(string[] args)
        {
            string configFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bindings.config");
            string bindingName = args.Length > 1 ? args[1] : "LargeTcp";

            Binding binding = CTWCFConfig.GetBinding(configFile, bindingName);
            if (binding == null)
            {
                Console.WriteLine("Binding '{0}' not found in {1}", bindingName, configFile);
                return 1;
            }
            Console.WriteLine(CTWCFUtils.GetWCFBindingInfo(binding));
            return 0;
        }
    }
}
