/*
 * Wraps reflection and WCF lookups so that problems are written to CTTrace instead of being
 * thrown. Each public method runs its work in try/catch and traces failures at level Error, most
 * also trace their outcome at level Event, and a failed step yields null, false, an empty string
 * or partial text. The tdv argument sets the trace indent: each method traces its summary at tdv
 * and its details one or more levels deeper, so nested calls read as a tree. The assembly helpers
 * load by name or path, preload dependencies, find types and methods, and can list what they find.
 * The WCF helpers describe the calling client's endpoint and unfold a binding's elements into
 * XML-like text.
 */
namespace CommonTools40 {
    using System;
    using System.Management;
    using System.Reflection;
    using System.ServiceModel;

    public static class CTWCFUtils {
        /// <summary>
        /// Trace indent used by GetWCFBindingInfo, which has no tdv parameter of its own.
        /// </summary>
        private static int TDV = 1;
        /// <summary>
        /// Loads the assembly into the reflection-only context, where its types can be inspected
        /// but not run. It also preloads each referenced assembly, because that context does not
        /// resolve references by itself. Dependency failures are traced, not raised: a reference
        /// that fails to load by full name is retried from a file named after it, beside
        /// assemblyString. Returns the loaded assembly, or null when the main load throws.
        /// </summary>
        public static Assembly AssemblyReflectionOnlyLoad(string assemblyString, bool showTypes, int tdv) {
            Assembly a = null;
            try {
                a = Assembly.ReflectionOnlyLoad(assemblyString);
                if (a != null) {
                    Assembly af = null;
                    string path = String.Empty;
                    // af only feeds the trace, so a dependency that fails both ways leaves the
                    // main assembly loaded and the loop moves on.
                    foreach (var assemblyName in a.GetReferencedAssemblies()) {
                        try {
                            af = Assembly.ReflectionOnlyLoad(assemblyName.FullName);
                            CTTrace.WriteLine(CTTraceLevel.Event, tdv + 1, String.Format("AssemblyReflectionOnlyLoad({0}, dependency: ReflectionOnlyLoad({1})={2}", assemblyString, assemblyName.FullName, (af != null) ? "TRUE" : "FALSE"));
                        }
                        catch {
                            // Example: a reference named Foo with assemblyString lib\App gives the
                            // path lib\Foo.dll.
                            path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(assemblyString), assemblyName.Name + ".dll");
                            try {
                                af = Assembly.ReflectionOnlyLoadFrom(path);
                            }
                            catch (Exception ex) {
                                af = null;
                                CTTrace.WriteLine(CTTraceLevel.Error, tdv + 1, String.Format("AssemblyReflectionOnlyLoadFrom({0}, dependency: {1}), EXCEPTION:{2}", assemblyString, path, ex.ToString()));
                            }
                            // Traced after the retry whether it succeeded or not, and shows the
                            // file path that was tried rather than the assembly name.
                            CTTrace.WriteLine(CTTraceLevel.Event, tdv + 1, String.Format("AssemblyReflectionOnlyLoadFrom({0}, dependency: ReflectionOnlyLoad({1})={2}", assemblyString, path, (af != null) ? "TRUE" : "FALSE"));
                        }
                    }
                }
            }
            catch (Exception ex) {
                CTTrace.WriteLine(CTTraceLevel.Error, tdv, String.Format("AssemblyReflectionOnlyLoad({0}), EXCEPTION:{1}", assemblyString, ex.ToString()));
            }
            // Traced on every path, so the log shows TRUE or FALSE even after the exception above.
            CTTrace.WriteLine(CTTraceLevel.Event, tdv, String.Format("AssemblyReflectionOnlyLoad({0})={1}", assemblyString, (a != null) ? "TRUE" : "FALSE"));
            // show all types in the assemblyString
            if (a != null & showTypes) {
                // Type lines go two levels below tdv, one level under this heading.
                CTTrace.WriteLine(CTTraceLevel.Event, tdv + 1, String.Format("Types found in assembly {0}:", assemblyString));
                // GetTypes can throw when a type needs an assembly that is not loaded. The catch
                // only traces this, so the assembly is still returned.
                try {
                    foreach (Type t in a.GetTypes()) {
                        CTTrace.WriteLine(CTTraceLevel.Event, tdv + 2, String.Format("{0}", t.Namespace + "." + t.Name));
                    }
                }
                catch (Exception ex) {
                    CTTrace.WriteLine(CTTraceLevel.Error, tdv + 1, String.Format("AssemblyReflectionOnlyLoad({0}), show types EXCEPTION:{1}", assemblyString, ex.ToString()));
                }
            }
            return a;
        }

        /// <summary>
        /// Returns the assembly that defines type, or null when Assembly.GetAssembly throws; the
        /// outcome is traced at tdv either way.
        /// </summary>
        public static Assembly AssemblyGetAssembly(Type type, int tdv) {
            Assembly a = null;
            try {
                a = Assembly.GetAssembly(type);
            }
            catch (Exception ex) {
                CTTrace.WriteLine(CTTraceLevel.Error, tdv, String.Format("AssemblyGetAssembly({0}), EXCEPTION:{1}", type.ToString(), ex.ToString()));
            }
            CTTrace.WriteLine(CTTraceLevel.Event, tdv, String.Format("AssemblyGetAssembly({0})={1}", type.ToString(), (a != null) ? "TRUE" : "FALSE"));
            return a;
        }

        /// <summary>
        /// Unlike its neighbours, this returns String.Empty rather than null on failure, so the
        /// trace then shows an empty name instead of NULL.
        /// </summary>
        public static string AssemblyGetAssemblyFullName(Type type, int tdv) {
            string retval = String.Empty;
            try {
                retval = Assembly.GetAssembly(type).FullName;
            }
            catch (Exception ex) {
                CTTrace.WriteLine(CTTraceLevel.Error, tdv, String.Format("AssemblyGetAssemblyFullName({0}), EXCEPTION:{1}", type.ToString(), ex.ToString()));
            }
            CTTrace.WriteLine(CTTraceLevel.Event, tdv, String.Format("AssemblyGetAssemblyFullName({0})={1}", type.ToString(), (retval != null) ? retval : "NULL"));
            return retval;
        }

        /// <summary>
        /// name must be namespace-qualified, such as MyComp.MyTeam.MyProduct.MyClass.
        /// Assembly.GetType returns null rather than throwing when no type matches, and the trace
        /// shows that as FALSE.
        /// </summary>
        public static Type AssemblyGetType(Assembly assembly, string name, int tdv) {
            Type type = null;
            try {
                type = assembly.GetType(name);
            }
            catch (Exception ex) {
                CTTrace.WriteLine(CTTraceLevel.Error, tdv, String.Format("AssemblyGetType({0}), EXCEPTION:{1}", name, ex.ToString()));
            }
            CTTrace.WriteLine(CTTraceLevel.Event, tdv, String.Format("AssemblyGetType({0})={1}", name, (type!= null) ? "TRUE" : "FALSE"));
            return type;
        }

        /// <summary>
        /// Loads the assembly, creates an instance of the given type and looks up the given method on it
        /// </summary>
        /// <param name="assemblyName">The name of the assembly to find the type (e.g. c:\temp\bin\myassembly.dll)</param>
        /// <param name="nameSpace">The name space where the object is present in the assembly (e.g. MyComp.MyTeam.MyProduct)</param>
        /// <param name="className">The type class name (e.g. MyClass)</param>
        /// <param name="methodName">The method to look for (e.g. MyMethod)</param>
        /// <param name="obj">The created instance of the type</param>
        /// <param name="method">The method found</param>
        /// <param name="showMethods">True if you wish the list of all methods found in that assembly</param>
        /// <param name="tdv">The tab delimiter in the trace</param>
        /// <returns>True if the method was found</returns>
        public static bool AssemblyGetMethod(string assemblyName, string nameSpace, string className, string methodName, out object obj, out MethodInfo method, bool showMethods, int tdv) {
            // Both out values are cleared first so that every return path assigns them. obj can
            // still be set when the result is false, for example if GetMethod throws after the
            // instance was created.
            bool ret = false;
            method = null;
            obj = null;
            try {
                // Example: nameSpace MyComp.MyTeam and className MyClass give the type name
                // MyComp.MyTeam.MyClass. If no such type exists, the method skips to the final
                // trace and returns false.
                Type myType = Assembly.LoadFrom(assemblyName).GetType(nameSpace + "." + className);
                CTTrace.WriteLine(CTTraceLevel.Event, tdv + 1, String.Format("AssemblyGetMethod(...): LoadFrom({0}).GetType({1})={2}", assemblyName, nameSpace + "." + className, (myType != null) ? "TRUE" : "FALSE"));
                if (myType != null) {
                    // CreateInstance needs a public parameterless constructor. If it throws, the
                    // outer catch traces the error and both obj and method stay null.
                    obj = Activator.CreateInstance(myType);
                    CTTrace.WriteLine(CTTraceLevel.Event, tdv + 1, String.Format("AssembyGetMethod(...): Activator.CreateInstance(type)={0}", (obj != null) ? "TRUE" : "FALSE"));
                    // GetMethod by name searches public methods only and throws when the name is
                    // overloaded, which also ends in the outer catch.
                    method = myType.GetMethod(methodName);
                    // The result depends only on finding the method, not on whether an instance
                    // was created.
                    ret = (method != null);

                    // display of all methods (if asked for)
                    if (showMethods) {
                        Assembly assembly;
                        // The assembly is loaded from the same path again so that all its types
                        // are listed, not just the one looked up above.
                        assembly = Assembly.LoadFrom(assemblyName);
                        if (assembly != null) {
                            CTTrace.WriteLine(CTTraceLevel.Event, tdv + 2, String.Format(" Types found in assembly {0}:", assemblyName));
                            // GetTypes sits outside the per-type try, so if it throws, the listing
                            // stops in the outer catch. ret already holds the lookup result, so
                            // listing failures never change the return value.
                            foreach (Type type in assembly.GetTypes()) {
                                // A type whose members cannot be read is traced as an error, and
                                // the loop continues with the next type.
                                try
                                {
                                    // The tests run in order, so each class gets only the first
                                    // label that matches: a public abstract class shows as
                                    // abstract, and a public sealed class shows as public.
                                    if (type.IsClass)
                                    {
                                        if (type.IsAbstract)
                                            CTTrace.WriteLine(CTTraceLevel.Event, tdv + 3, String.Format("class {0}   (abstract, namespace:{1}):", type.Name.ToString(), type.FullName));
                                        else if (type.IsPublic)
                                            CTTrace.WriteLine(CTTraceLevel.Event, tdv + 3, String.Format("class {0}   (public, namespace:{1}):", type.Name.ToString(), type.FullName));
                                        else if (type.IsSealed)
                                            CTTrace.WriteLine(CTTraceLevel.Event, tdv + 3, String.Format("class {0}   (sealed, namespace:{1}):", type.Name.ToString(), type.FullName));
                                        else
                                            CTTrace.WriteLine(CTTraceLevel.Event, tdv + 3, String.Format("class {0}   (namespace:{1}):", type.Name.ToString(), type.FullName));
                                    }
                                    else if (type.IsInterface)
                                        CTTrace.WriteLine(CTTraceLevel.Event, tdv + 3, String.Format("interface {0}   (namespace:{1}):", type.Name.ToString(), type.FullName));
                                    else
                                        CTTrace.WriteLine(CTTraceLevel.Event, tdv + 3, String.Format("{0}   (namespace:{1}):", type.Name.ToString(), type.FullName));

                                    // GetMethods without binding flags returns the public methods,
                                    // inherited ones included.
                                    foreach (MethodInfo member in type.GetMethods()) {
                                        if (member.MemberType == MemberTypes.Method) {
                                            string args = String.Empty;
                                            foreach (ParameterInfo par in member.GetParameters()) {
                                                // Builds "name Type" pairs joined by commas, so
                                                // parameters (int x, string s) give "x System.Int32,
                                                // s System.String".
                                                if (String.IsNullOrEmpty(args)) {
                                                    args = String.Format("{0} {1}", par.Name.ToString(), par.ParameterType.ToString());
                                                } else {
                                                    args = String.Format("{0}, {1} {2}", args, par.Name.ToString(), par.ParameterType.ToString());
                                                }
                                            }
                                            // Method lines sit one level below their type line, at
                                            // tdv + 4.
                                            CTTrace.WriteLine(CTTraceLevel.Event, tdv + 4, String.Format("{0} method {1}({2})", (member.IsPublic == true) ? "public" : "non public", member.Name.ToString(), args));
                                        }
                                    }
                                }
                                catch (Exception ex) {
                                    CTTrace.WriteLine(CTTraceLevel.Error, tdv + 4, String.Format("AssemblyGetMethod(...), show methods EXCEPTION:{0}", ex.ToString()));
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex) {
                // Any failure in loading, lookup or listing ends here, and the out values keep
                // whatever was assigned before the throw.
                CTTrace.WriteLine(CTTraceLevel.Error, tdv + 1, String.Format("AssemblyGetMethod(...), EXCEPTION:{0}", ex.ToString()));
            }
            // The summary with the boolean result is traced at tdv on every path.
            CTTrace.WriteLine(CTTraceLevel.Event, tdv, String.Format("AssemblyGetMethod(assembly:{0},namespace:{1},class:{2},method:{3})={4}", assemblyName, nameSpace, className, methodName, ret));
            return ret;
        }

        /// <summary>
        /// Lists the types of the assembly that holds this code, not of the caller. Returns true
        /// only when every type was listed, and false when the assembly is null or GetTypes throws.
        /// </summary>
        public static bool AssemblyShowAllTypesOfExecutingAssembly(int tdv) {
            bool ret = false;
            try {
                Assembly assembly;
                assembly = Assembly.GetExecutingAssembly();
                CTTrace.WriteLine(CTTraceLevel.Event, tdv + 1, String.Format("Assembly.GetExecutingAssembly()={0}", (assembly != null) ? "TRUE" : "FALSE"));
                if (assembly != null) {
                    foreach (Type type in assembly.GetTypes()) {
                        CTTrace.WriteLine(CTTraceLevel.Event, tdv + 2, String.Format("Type:{0}", type.FullName));
                    }
                    ret = true;
                }
            }
            catch (Exception ex) {
                // ret stays false here even when part of the type list was already traced.
                CTTrace.WriteLine(CTTraceLevel.Error, tdv + 1, String.Format("Assembly.ShowAllTypesOfExecutingAssembly(), EXCEPTION:{0}", ex.ToString()));
            }
            CTTrace.WriteLine(CTTraceLevel.Event, tdv, String.Format("Assembly.ShowAllTypesOfExecutingAssembly()={0}", ret));
            return ret;
        }

        /// <summary>
        /// Describes the client of the current WCF call as host name, address and port. Outside a
        /// service operation OperationContext.Current is null and the empty string is returned. If
        /// the transport supplies no remote endpoint property, the as-cast yields null, the next
        /// access throws, and the empty string is returned after the error is traced.
        /// </summary>
        public static string GetRemoteAddressInfo()
        {
            string infos = string.Empty;
            try {
                if (OperationContext.Current != null) {
                    System.ServiceModel.Channels.RemoteEndpointMessageProperty property =
                        OperationContext.Current.IncomingMessageProperties[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name] as System.ServiceModel.Channels.RemoteEndpointMessageProperty;
                    infos = String.Format("Remote address:{0}:{1}", property.Address, property.Port); // kept when the name lookup fails
                    // Dns.GetHostEntry on an address string does a reverse name lookup, which can
                    // block on the network and can throw if the lookup fails.
                    System.Net.IPHostEntry hostEntry = System.Net.Dns.GetHostEntry(property.Address);
                    // Result shape: Remote address:host(address):port.
                    infos = String.Format("Remote address:{0}({1}):{2}", hostEntry.HostName, property.Address, property.Port);
                }
            }
            catch (Exception ex) {
                // Errors are traced at a fixed indent of 1, since this method takes no tdv.
                CTTrace.WriteLine(CTTraceLevel.Error, 1, String.Format("GetRemoteAddressInfo(), EXCEPTION:{0}", ex.ToString()));
            }
            return infos;
        }

        // Mono's System.ServiceModel lacks three of the properties read below and leaves ExtendedProtectionPolicy null:
        // they are read where the runtime has them
        private static string PropertyText(object element, string name) {
            // GetProperty finds a public property by name at runtime. A missing property and a
            // null value both print as n/a, so a null ExtendedProtectionPolicy shows n/a rather
            // than throwing.
            System.Reflection.PropertyInfo property = element.GetType().GetProperty(name);
            object value = property == null ? null : property.GetValue(element, null);
            return value == null ? "n/a" : value.ToString();
        }

        /// <summary>
        /// To unfold the binding configuration in XML format, much easier to analyse
        /// </summary>
        /// <param name="binding">the binding to analyze</param>
        /// <returns>a string containing the binding configuration information in XML format</returns>
        public static string GetWCFBindingInfo(System.ServiceModel.Channels.Binding binding)
        {
            // Walks the binding's elements in the order CreateBindingElements returns them, and
            // emits one indented line per element between an opening and a closing tag named after
            // binding.Name.
            string infos = string.Empty;
            string endTag = string.Empty;
            string strTmp = string.Empty;

            // If anything throws, the error is traced and the text built so far is returned
            // without its closing tag; a null binding returns the empty string.
            try
            {
                // generic
                infos = String.Format("<{0}>{1}", binding.Name, System.Environment.NewLine);
                endTag = String.Format("</{0}>", binding.Name);


                // all details
                foreach (System.ServiceModel.Channels.BindingElement element in binding.CreateBindingElements())
                {
                    // strTmp is reset for each element, so an element whose type is not handled
                    // below adds a blank line.
                    strTmp = string.Empty;
                    // The type tests below are separate ifs, not else-if, so every matching block
                    // runs and the last one to assign strTmp wins.
                    if (element is System.ServiceModel.Channels.HttpTransportBindingElement)
                    {
                        // HttpTransport
                        System.ServiceModel.Channels.HttpTransportBindingElement e = element as System.ServiceModel.Channels.HttpTransportBindingElement;
                        strTmp = "  <httpTransport ";
                        // Attribute names are fixed text in the format string, not read from the
                        // properties. Adding a property means editing both the format and the
                        // argument list, whose positions must match the {n} indexes.
                        strTmp += String.Format("allowCookies=\"{0}\", authenticationScheme=\"{1}\", bypassProxyOnLocal=\"{2}\", decompressionEnabled=\"{3}\", extendedProtectionPolicy=\"{4}\", hostNameComparsionMode=\"{5}\", keepAliveEnabled=\"{6}\", manualAddressing=\"{7}\", maxBufferedPoolSize=\"{8}\", maxBufferSize=\"{9}\", maxReceivedMessageSize=\"{10}\", proxyAuthenticationScheme=\"{11}\", realm=\"{12}\", scheme=\"{13}\", transferMode=\"{14}\", unsafeConnectionNtlmAuthentication=\"{15}\", useDefaultWebProxy=\"{16}\"",
                            e.AllowCookies.ToString(),
                            e.AuthenticationScheme.ToString(),
                            e.BypassProxyOnLocal.ToString(),
                            e.DecompressionEnabled.ToString(),
                            PropertyText(e, "ExtendedProtectionPolicy"),
                            e.HostNameComparisonMode.ToString(),
                            e.KeepAliveEnabled.ToString(),
                            e.ManualAddressing.ToString(),
                            e.MaxBufferPoolSize.ToString(),
                            e.MaxBufferSize.ToString(),
                            e.MaxReceivedMessageSize.ToString(),
                            e.ProxyAuthenticationScheme.ToString(),
                            e.Realm.ToString(),
                            e.Scheme.ToString(),
                            e.TransferMode.ToString(),
                            e.UnsafeConnectionNtlmAuthentication.ToString(),
                            e.UseDefaultWebProxy.ToString()
                            );

                        strTmp += "/>";
                    }

                    // HttpsTransportBindingElement derives from HttpTransportBindingElement, so
                    // for an https element the http block above has already run. Assigning strTmp
                    // here replaces that text and leaves a single httpsTransport line.
                    if (element is System.ServiceModel.Channels.HttpsTransportBindingElement)
                    {
                        // HttpsTransport
                        System.ServiceModel.Channels.HttpsTransportBindingElement e = element as System.ServiceModel.Channels.HttpsTransportBindingElement;
                        strTmp = "  <httpsTransport ";
                        // Same attributes as httpTransport, in the same order.
                        strTmp += String.Format("allowCookies=\"{0}\", authenticationScheme=\"{1}\", bypassProxyOnLocal=\"{2}\", decompressionEnabled=\"{3}\", extendedProtectionPolicy=\"{4}\", hostNameComparsionMode=\"{5}\", keepAliveEnabled=\"{6}\", manualAddressing=\"{7}\", maxBufferedPoolSize=\"{8}\", maxBufferSize=\"{9}\", maxReceivedMessageSize=\"{10}\", proxyAuthenticationScheme=\"{11}\", realm=\"{12}\", scheme=\"{13}\", transferMode=\"{14}\", unsafeConnectionNtlmAuthentication=\"{15}\", useDefaultWebProxy=\"{16}\"",
                            e.AllowCookies.ToString(),
                            e.AuthenticationScheme.ToString(),
                            e.BypassProxyOnLocal.ToString(),
                            e.DecompressionEnabled.ToString(),
                            PropertyText(e, "ExtendedProtectionPolicy"),
                            e.HostNameComparisonMode.ToString(),
                            e.KeepAliveEnabled.ToString(),
                            e.ManualAddressing.ToString(),
                            e.MaxBufferPoolSize.ToString(),
                            e.MaxBufferSize.ToString(),
                            e.MaxReceivedMessageSize.ToString(),
                            e.ProxyAuthenticationScheme.ToString(),
                            e.Realm.ToString(),
                            e.Scheme.ToString(),
                            e.TransferMode.ToString(),
                            e.UnsafeConnectionNtlmAuthentication.ToString(),
                            e.UseDefaultWebProxy.ToString()
                            );

                        strTmp += "/>";
                    }

                    if (element is System.ServiceModel.Channels.TextMessageEncodingBindingElement)
                    {
                        // TextMessageEncoding
                        System.ServiceModel.Channels.TextMessageEncodingBindingElement e = element as System.ServiceModel.Channels.TextMessageEncodingBindingElement;
                        strTmp = "  <textMessageEncoding ";
                        strTmp += String.Format("maxReadPoolSize=\"{0}\", maxWritePoolSize=\"{1}\", messageVersion=\"{2}\", writeEncoding=\"{3}\"",
                            e.MaxReadPoolSize.ToString(),
                            e.MaxWritePoolSize.ToString(),
                            e.MessageVersion.ToString(),
                            e.WriteEncoding.ToString()
                            );
                        // The newline puts readerQuotas on its own line, indented two spaces
                        // deeper to show that it is nested in the encoding element.
                        strTmp += "/>" + System.Environment.NewLine;

                        // readerQuotas
                        strTmp += "    <readerQuotas ";
                        // Reader quotas limit the size and depth of the XML the encoder will read;
                        // these values come from the encoding element's ReaderQuotas.
                        strTmp += String.Format("maxArrayLength=\"{0}\", maxBytesPerRead=\"{1}\", maxDepthn=\"{2}\", maxNameTableCharCount=\"{3}\", maxStringContentLength=\"{4}\"",
                            e.ReaderQuotas.MaxArrayLength.ToString(),
                            e.ReaderQuotas.MaxBytesPerRead.ToString(),
                            e.ReaderQuotas.MaxDepth.ToString(),
                            e.ReaderQuotas.MaxNameTableCharCount.ToString(),
                            e.ReaderQuotas.MaxStringContentLength.ToString()
                            );

                        strTmp += "/>";
                    }

                    if (element is System.ServiceModel.Channels.BinaryMessageEncodingBindingElement)
                    { 
                        // Binary
                        System.ServiceModel.Channels.BinaryMessageEncodingBindingElement e = element as System.ServiceModel.Channels.BinaryMessageEncodingBindingElement;
                        strTmp = "  <binaryMessageEncoding ";
                        // Binary encoding adds maxSessionSize and has no writeEncoding, unlike the
                        // text encoding.
                        strTmp += String.Format("maxReadPoolSize=\"{0}\", maxSessionSize=\"{1}\", maxWritePoolSize=\"{2}\", messageVersion=\"{3}\"",
                            e.MaxReadPoolSize.ToString(),
                            e.MaxSessionSize.ToString(),
                            e.MaxWritePoolSize.ToString(),
                            e.MessageVersion.ToString()
                            );
                        strTmp += "/>" + System.Environment.NewLine;

                        // readerQuotas
                        strTmp += "    <readerQuotas ";
                        strTmp += String.Format("maxArrayLength=\"{0}\", maxBytesPerRead=\"{1}\", maxDepthn=\"{2}\", maxNameTableCharCount=\"{3}\", maxStringContentLength=\"{4}\"",
                            e.ReaderQuotas.MaxArrayLength.ToString(),
                            e.ReaderQuotas.MaxBytesPerRead.ToString(),
                            e.ReaderQuotas.MaxDepth.ToString(),
                            e.ReaderQuotas.MaxNameTableCharCount.ToString(),
                            e.ReaderQuotas.MaxStringContentLength.ToString()
                            );

                        strTmp += "/>";
                    }

                    if (element is System.ServiceModel.Channels.MtomMessageEncodingBindingElement)
                    { 
                        // Mtom
                        System.ServiceModel.Channels.MtomMessageEncodingBindingElement e = element as System.ServiceModel.Channels.MtomMessageEncodingBindingElement;
                        strTmp = "  <mtomMessageEncoding ";
                        // MTOM reports maxBufferSize in addition to the attributes of the text
                        // encoding.
                        strTmp += String.Format("maxBufferSize=\"{0}\", maxReadPoolSize=\"{1}\", maxWritePoolSize=\"{2}\", messageVersion=\"{3}\", writeEncoding=\"{4}\"",
                            e.MaxBufferSize.ToString(),
                            e.MaxReadPoolSize.ToString(),
                            e.MaxWritePoolSize.ToString(),
                            e.MessageVersion.ToString(),
                            e.WriteEncoding.ToString()
                            );
                        strTmp += "/>" + System.Environment.NewLine;

                        // readerQuotas
                        strTmp += "    <readerQuotas ";
                        strTmp += String.Format("maxArrayLength=\"{0}\", maxBytesPerRead=\"{1}\", maxDepthn=\"{2}\", maxNameTableCharCount=\"{3}\", maxStringContentLength=\"{4}\"",
                            e.ReaderQuotas.MaxArrayLength.ToString(),
                            e.ReaderQuotas.MaxBytesPerRead.ToString(),
                            e.ReaderQuotas.MaxDepth.ToString(),
                            e.ReaderQuotas.MaxNameTableCharCount.ToString(),
                            e.ReaderQuotas.MaxStringContentLength.ToString()
                            );

                        strTmp += "/>";
                    }

                    // SecurityBindingElement is an abstract base, so this test matches any element
                    // derived from it, and only the properties they share are printed.
                    if (element is System.ServiceModel.Channels.SecurityBindingElement)
                    { 
                        // SecurityBindingElement
                        System.ServiceModel.Channels.SecurityBindingElement e = element as System.ServiceModel.Channels.SecurityBindingElement;
                        strTmp = "  <security ";
                        // AllowInsecureTransport and EnableUnsecuredResponse go through
                        // PropertyText, so they print n/a where the runtime lacks them.
                        strTmp += String.Format("allowInsecureTransport=\"{0}\", defaultAlgorithmSuite=\"{1}\", enableUnsecuredResponse=\"{2}\", includeTimestamp=\"{3}\", keyEntropyMode=\"{4}\", messageSecurityVersion=\"{5}\", securityHeaderLayout=\"{6}\"",
                            PropertyText(e, "AllowInsecureTransport"),
                            e.DefaultAlgorithmSuite.ToString(),
                            PropertyText(e, "EnableUnsecuredResponse"),
                            e.IncludeTimestamp.ToString(),
                            e.KeyEntropyMode.ToString(),
                            e.MessageSecurityVersion.ToString(),
                            e.SecurityHeaderLayout.ToString()
                            );

                        strTmp += "/>";
                    }

                    if (element is System.ServiceModel.Channels.TransactionFlowBindingElement)
                    {
                        // TransactionFlowBindingElement
                        System.ServiceModel.Channels.TransactionFlowBindingElement e = element as System.ServiceModel.Channels.TransactionFlowBindingElement;
                        strTmp = "  <transactionFlow ";
                        // AllowWildcardAction is read by name for the same reason.
                        strTmp += String.Format("allowWildcardAction=\"{0}\", transactionProtocol=\"{1}\"",
                            PropertyText(e, "AllowWildcardAction"),
                            e.TransactionProtocol.ToString()
                            );

                        strTmp += "/>";
                    }

                    if (element is System.ServiceModel.Channels.ReliableSessionBindingElement)
                    {
                        // ReliableSessionBindingElement
                        System.ServiceModel.Channels.ReliableSessionBindingElement e = element as System.ServiceModel.Channels.ReliableSessionBindingElement;
                        strTmp = "  <reliableSession ";
                        // TimeSpan values such as the inactivity timeout print in their default
                        // ToString form, for example 00:10:00 for ten minutes.
                        strTmp += String.Format("acknowledgementInterval=\"{0}\", flowControlEnabled=\"{1}\", inactivityTimeout=\"{2}\", maxPendingChannels=\"{3}\", maxRetryCount=\"{4}\", maxTransferWindowSize=\"{5}\", ordered=\"{6}\", reliableMessagingVersion=\"{7}\"",
                            e.AcknowledgementInterval.ToString(),
                            e.FlowControlEnabled.ToString(),
                            e.InactivityTimeout.ToString(),
                            e.MaxPendingChannels.ToString(),
                            e.MaxRetryCount.ToString(),
                            e.MaxTransferWindowSize.ToString(),
                            e.Ordered.ToString(),
                            e.ReliableMessagingVersion.ToString()
                            );

                        strTmp += "/>";
                    }

                    // Every element adds a line here, whether or not a block above matched.
                    infos += strTmp + System.Environment.NewLine;
                }

                // Reached only when the loop finishes, so a caught exception leaves the opening
                // tag unclosed.
                infos += endTag;

            }
            catch (Exception ex)
            {
                // This method has no tdv parameter, so the class-wide indent is used.
                CTTrace.WriteLine(CTTraceLevel.Error, TDV, String.Format("CTWCFUtils.GetWCFBindingInfo(), EXCEPTION:{0}", ex.ToString()));
            }

            return infos;
        }
    }
}
