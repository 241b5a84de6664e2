using System;
using System.Web;
using System.Net;
using System.IO;
using System.Web.Services.Description;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.CSharp;
using System.Xml.Serialization;

namespace WebServicesAbstractClient
{
    /// <summary>
    /// Fetches a WSDL document from Url, generates and compiles a SOAP client proxy in memory, then
    /// lets COM or .NET callers list, create and invoke the proxy's types, methods and properties
    /// by name through reflection. Load must run first: it sets assembly, service, methodInfo and
    /// LastServiceObject, which the other members read. Most failures are written into Log instead
    /// of thrown; the property path helpers throw instead. ClassInterfaceType.None means COM
    /// clients reach the class only through its interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("0ACE65BE-968F-49fb-84FD-0F113A507DAF")]
    [ClassInterface(ClassInterfaceType.None)]
    public class WebServicesClient : IWebServiceClient
    {
        /// <summary>
        /// Public methods of the generated service proxy type, cached by Load and read by
        /// GetMethodNames and GetMethodParameterTypes.
        /// </summary>
        MethodInfo[] methodInfo;
        System.Type service;
        Assembly assembly;
        string url;
        /// <summary>
        /// Proxy instance created by Load; it stays null when Load fails or returns early, and it
        /// is the target of the Service helpers below.
        /// </summary>
        object LastServiceObject;
        /// <summary>
        /// Text behind Log. Load clears it, debug steps and most errors append to it, while Load's
        /// outer catch and Create replace it outright.
        /// </summary>
        string WarningsAndErrorsText = "";
        bool IsInDebugMode;

        public WebServicesClient()
        {
        }

        public string Log
        {
            get { return this.WarningsAndErrorsText; }
        }

        public string Url
        {
            get
            {
                return this.url;
            }
            set
            {
                this.url = value;
            }
        }
        public bool IsDebugMode
        {
            get
            {
                return IsInDebugMode;
            }
            set
            {
                IsInDebugMode = value;
            }
        }

        public object Service
        {
            get
            {
                return this.LastServiceObject;
            }
        }

        public void Load()
        {
            try
            {
                // Clearing state first means a failed reload leaves Service null rather than
                // pointing at the proxy from a previous Url.
                LastServiceObject=null;
                WarningsAndErrorsText = "";
                if (this.url == null)
                {
                    WarningsAndErrorsText = "Not a url was specified \r\n";
                    return;
                }

                Uri u = new Uri(this.url);
                WebRequest wr = WebRequest.Create(u);
                Stream s = wr.GetResponse().GetResponseStream();

                // The response body is parsed as WSDL; only the first service it declares is used,
                // and that service's name becomes the class name looked up after compilation.
                ServiceDescription sd = ServiceDescription.Read(s);
                String service_name = sd.Services[0].Name;

                if (IsInDebugMode)
                {
                    this.WarningsAndErrorsText += "Generating Proxy \r\n";
                }

                ServiceDescriptionImporter sdi = new ServiceDescriptionImporter();
                sdi.AddServiceDescription(sd, String.Empty, String.Empty);
                // The Soap protocol makes the importer emit SOAP client proxy classes, and
                // GenerateProperties makes data types expose properties, which GetPropertyValue
                // and SetPropertyValue need because they look up properties only.
                sdi.ProtocolName = "Soap";
                sdi.CodeGenerationOptions = System.Xml.Serialization.CodeGenerationOptions.GenerateProperties;

                if (IsInDebugMode)
                {
                    this.WarningsAndErrorsText += "Generating assembly  \r\n";
                }

                // The namespace has an empty name, so generated types sit in the global namespace
                // and a bare name such as the service name resolves through assembly.GetType.
                CodeNamespace cn = new CodeNamespace();
                CodeCompileUnit ccu = new CodeCompileUnit();
                ccu.Namespaces.Add(cn);

                ServiceDescriptionImportWarnings sdiw = sdi.Import(cn, ccu);

                // Zero means the importer raised no warnings; any warning flag skips compilation
                // and leaves Service null, and the flags are logged only in debug mode.
                if (sdiw == 0)
                {
                    StringWriter stringWriter = new StringWriter(System.Globalization.CultureInfo.CurrentCulture);
                    CSharpCodeProvider csp = new CSharpCodeProvider();
                    csp.GenerateCodeFromNamespace(cn, stringWriter, new CodeGeneratorOptions());

                    if (IsInDebugMode)
                    {
                        this.WarningsAndErrorsText += "Compiling assembly \r\n";
                    }

                    // Generated SOAP proxies derive from classes in System.Web.Services and carry
                    // XML serialization attributes, so both assemblies must be referenced.
                    string[] reference = new string[]{"System.Web.Services.dll", "System.Xml.dll"};
                    CompilerParameters cPar = new CompilerParameters(reference);
                    cPar.GenerateExecutable = false;

                    cPar.GenerateInMemory = true;  // Set the value that indicates whether to
                                                   // generate an executable in memory.
                    
                    cPar.TreatWarningsAsErrors = false; // Set the value that indicates whether to
                                                        // treat all warnings as errors.
                    
                    cPar.WarningLevel = 4;  // Set the level at which the compiler
                                            // should start displaying warnings.

                    CompilerResults cResults = csp.CompileAssemblyFromDom(cPar, new CodeCompileUnit[] { ccu } );
                    assembly = cResults.CompiledAssembly;
                    
                    this.service = assembly.GetType(service_name);

                    if (IsInDebugMode)
                    {
                        this.WarningsAndErrorsText += "Get Methods of Wsdl \r\n";
                    }

                    // Errors here are appended rather than replacing the log, so earlier debug
                    // lines survive; a failure leaves LastServiceObject null.
                    try
                    {
                        this.methodInfo = this.service.GetMethods();
                        LastServiceObject = Activator.CreateInstance(this.service);
                    }
                    catch (Exception ex)
                    {
                        this.WarningsAndErrorsText += "\r\n" + ex.Message + "\r\n\r\n" + ex.ToString();
                    }

                    if (IsInDebugMode)
                    {
                        this.WarningsAndErrorsText += "Now ready to invoke \r\n ";
                    }
                }
                else
                {
                    if (IsInDebugMode)
                    {
                        this.WarningsAndErrorsText += sdiw;
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike the inner catch, this overwrites Log, so only the failing exception's
                // message and full trace remain.
                this.WarningsAndErrorsText = "\r\n" + e.Message + "\r\n\r\n" + e.ToString();
            }
        }

        public System.Type[] GetAvailableTypes()
        {
            // Requires a completed Load; returns the public types of the generated proxy assembly,
            // including data types from the WSDL schema.
            return this.assembly.GetExportedTypes();
        }
        public bool IsTypeAvailableInService(System.Type t)
        {
            foreach (System.Type T in this.assembly.GetExportedTypes())
                if (T == t) return true;
            return false;
        }
        public object Create(string TypeName)
        {
            try
            {
                // TypeName is resolved in the generated assembly only; any failure replaces Log
                // with the message and null is returned.
                return Activator.CreateInstance(assembly.GetType(TypeName));
            }
            catch (Exception ex)
            {
                WarningsAndErrorsText = ex.Message + "\r\n";
            }

            return null;
        }

        public string GetPropertyInfoForObject(object o)
        {
            // Builds a comma-separated list of Name|TypeName pairs, e.g. a type with an int Id and
            // a string Name gives "Id|Int32,Name|String"; an object without public properties
            // gives an empty string.
            PropertyInfo[] pi = o.GetType().GetProperties();
            string str = "";
            for (int i = 0; i < pi.Length; i++)
            {
                str += (str == "" ? "" : ",") + pi[i].Name + "|" + pi[i].PropertyType.Name;
            }
            return str;
        }

        public string GetMethodNamesForObject(object o)
        {
            // Same Name|ReturnType format for every public method, inherited ones included, so
            // entries such as ToString|String also appear.
            MethodInfo[] methods = o.GetType().GetMethods();
            string str = "";
            for (int i = 0; i < methods.Length; i++)
            {
                str += (str == "" ? "" : ",") + methods[i].Name + "|" + methods[i].ReturnType.Name;
            }
            return str;
        }

        public string GetMethodParameterTypesForObject(object o, string MethodName)
        {
            MethodInfo[] methods = o.GetType().GetMethods();
            string str = "";

            // Only the first method with that name is reported, because of the break; later
            // overloads are ignored and unknown names yield an empty string.
            foreach (MethodInfo m in methods)
            {
                if (m.Name == MethodName)
                {
                    ParameterInfo[] piar = m.GetParameters();
                    for (int i = 0; i < piar.Length; i++)
                    {
                        str += (str == "" ? "" : ",") + piar[i].Name + "|" + piar[i].ParameterType.Name;
                    }

                    break;
                }
            }
            return str;
        }

        public string GetMethodNames()
        {
            string str = "";
            for (int i = 0; i < this.methodInfo.Length; i++)
            {
                // Listing stops at the first method named Discover, so any methods that GetMethods
                // returns after it are left out.
                if(this.methodInfo[i].Name=="Discover"){break;}
                str += (str == "" ? "" : ",") + this.methodInfo[i].Name + "|" + this.methodInfo[i].ReturnType.Name;
            }
            return str;
        }
        public string GetMethodParameterTypes(string MethodName)
        {
            string str = "";
            for (int i = 0; i < this.methodInfo.Length; i++)
            {
                if(this.methodInfo[i].Name == MethodName)
                {
                    ParameterInfo[] pi = this.methodInfo[i].GetParameters();
                    for (int j = 0; j < pi.Length; j++)
                    {
                        str += (str == "" ? "" : ",") + pi[j].Name + "|" + pi[j].ParameterType.Name;
                    }
                    break;
                }
            }
            return str;
        }

        public string GetEnumValues(string name)
        {
            // Returns Name|value pairs for an enum type in the proxy assembly, e.g.
            // "Red|0,Green|1"; a type that is not an enum gives null.
            Type t = this.assembly.GetType(name);
            if (!t.IsEnum) return null;
            FieldInfo[] fiar = t.GetFields();
            Activator.CreateInstance(service);
            string str = "";
            for (int j = 0; j < fiar.Length; j++)
            {
                // value__ is the instance field that holds an enum's underlying value; the named
                // members are static literal fields, read here with GetRawConstantValue.
                if (fiar[j].Name == "value__") continue;
                str += (str == "" ? "" : ",") + fiar[j].Name + "|" + fiar[j].GetRawConstantValue();
            }
            return str;
        }


        public object InvokeMethod(object o, string MethodName, object[] Arguments)
        {
            MethodInfo method = o.GetType().GetMethod(MethodName);
            if (method == null)
            {
                WarningsAndErrorsText += "No Such Method\r\n";
                return null;
            }
            try
            {
                ParameterInfo[] pi = method.GetParameters();
                object[] args = new object[pi.Length];

                // The count check runs before any conversion; a mismatch throws into the catch
                // below, so it is logged and null is returned.
                if (Arguments.Length != pi.Length) throw new Exception("Parameters number not match.");
                for (int i = 0; i < pi.Length; i++)
                {
                    // Each argument is converted to the declared parameter type, e.g. the string
                    // "42" becomes Int32 42 for an int parameter; values that cannot be converted
                    // fail into the catch.
                    args[i] = Convert.ChangeType(Arguments[i], pi[i].ParameterType);
                }
                // A null result comes back for void methods as well as for logged failures, so
                // callers check Log to tell them apart.
                return method.Invoke(o, args);
            }
            catch (Exception ex)
            {
                this.WarningsAndErrorsText += ex.Message + "\r\n";
            }
            return null;
        }

        public object InvokeServiceMethod(string MethodName, object[] Arguments)
        {
            // Needs Load to have created the proxy, since Service is null otherwise.
            return InvokeMethod(this.Service, MethodName, Arguments);
        }

        public object GetPropertyValue(object o, string PropertyName)
        {
            // PropertyName is a dotted path. The walk starts at index 1, so the first segment is
            // never looked up: "x.Header.Id" reads Header from o, then Id from that, while a
            // single name such as "Id" is read directly from o.
            string[] namelist = PropertyName.Split('.');
            object obj = o;
            for (int i = 1; i < namelist.Length-1; i++)
            {
                PropertyInfo p = obj.GetType().GetProperty(namelist[i]);
                if (p == null)
                {
                    throw new Exception("Property '"+namelist[i]+"' does not exists in type '"+obj.GetType().FullName+"'.");
                }
                obj = p.GetValue(obj, null);
            }

            PropertyInfo targetpi = obj.GetType().GetProperty(namelist[namelist.Length - 1]);
            if (targetpi == null)
            {
                throw new Exception("Property '" + namelist[namelist.Length - 1] + "' does not exists in type '" + obj.GetType().FullName + "'.");                
            }
            return targetpi.GetValue(obj, null);

        }

        public void SetPropertyValue(object o, string PropertyName, object value)
        {
            // Uses the same path rule as GetPropertyValue: segments from the second up to the
            // next-to-last are read, and only the last one is assigned.
            string[] namelist = PropertyName.Split('.');
            object obj = o;
            for (int i = 1; i < namelist.Length - 1; i++)
            {
                PropertyInfo p = obj.GetType().GetProperty(namelist[i]);
                if (p == null)
                {
                    throw new Exception("Property '" + namelist[i] + "' does not exists in type '" + obj.GetType().FullName + "'.");
                }
                obj = p.GetValue(obj, null);
            }

            PropertyInfo targetpi = obj.GetType().GetProperty(namelist[namelist.Length - 1]);
            if (targetpi == null)
            {
                throw new Exception("Property '" + namelist[namelist.Length - 1] + "' does not exists in type '" + obj.GetType().FullName + "'.");
            }
            // The value is converted to the property's type before assignment, in the same way
            // InvokeMethod converts arguments.
            targetpi.SetValue(obj, Convert.ChangeType(value, targetpi.PropertyType), null);
        }

        public object GetServicePropertyValue(string PropertyName)
        {
            return this.GetPropertyValue(this.Service, PropertyName);
        }

        public void SetServicePropertyValue(string PropertyName, object value)
        {
            this.SetPropertyValue(this.Service, PropertyName, value);
        }


    }


    /// <summary>
    /// Dual COM interface for ArgumentList, letting scripting clients build an argument array one
    /// value at a time.
    /// </summary>
    [ComVisible(true)]
    [Guid("25E218B3-9D2A-468e-8259-22F82D336E9A")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [AutomationProxy(true)]
    public interface IArgumentList
    {
        object[] List { get; }
        void Push(object o);
        void Clear();
    }

    [ComVisible(true)]
    [Guid("25E218B3-9D2A-468e-8259-22F82D336E90")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [AutomationProxy(true)]
    public interface IStringList
    {
        object[] List { get; }
        void Push(object o);
        void Clear();
    }

    
    /// <summary>
    /// Dual COM interface through which COM clients reach WebServicesClient; the listing helpers
    /// such as GetMethodNames are not part of it.
    /// </summary>
    [ComVisible(true)]
    [Guid("7EB6F268-32BD-424d-835D-9C6EAC60150A")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [AutomationProxy(true)]
    public interface IWebServiceClient
    {
        string Log { get; }
        string Url { get; set; }
        bool IsDebugMode { get; set; }
        object Service { get; }
        void Load();
        object Create(string TypeName);
        object InvokeMethod(object o, string MethodName, object[] Arguments);
        object InvokeServiceMethod(string MethodName, object[] Arguments);
        object GetPropertyValue(object o, string PropertyName);
        void SetPropertyValue(object o, string PropertyName, object value);
        object GetServicePropertyValue(string PropertyName);
        void SetServicePropertyValue(string PropertyName, object value);
    }

    [ComVisible(true)]
    [Guid("44ABA96B-3387-4025-BFA6-44042443EF8F")]
    [ClassInterface(ClassInterfaceType.None)]
    public class ArgumentList : IArgumentList
    {
        List<object> tList = new List<object>();

        public ArgumentList()
        {
        }

        /// <summary>
        /// ToArray copies the list, so the returned array can be passed as Arguments without later
        /// Push or Clear calls changing it.
        /// </summary>
        public object[] List { get { return this.tList.ToArray(); } }

        public void Push(object o)
        {
            this.tList.Add(o);
        }

        public void Clear()
        {
            this.tList.Clear();
        }
    }

    [ComVisible(true)]
    [Guid("44ABA96B-3387-4025-BFA6-44042443EF80")]
    [ClassInterface(ClassInterfaceType.None)]
    public class StringList : IStringList
    {
        /// <summary>
        /// Holds text only, because Push stores o.ToString() rather than the object.
        /// </summary>
        List<string> tList = new List<string>();

        public StringList()
        {
        }

        /// <summary>
        /// The string[] from ToArray is returned as object[] through array covariance.
        /// </summary>
        public object[] List { get { return this.tList.ToArray(); } }

        public void Push(object o)
        {
            this.tList.Add(o.ToString());
        }

        public void Clear()
        {
            this.tList.Clear();
        }
    }
}
