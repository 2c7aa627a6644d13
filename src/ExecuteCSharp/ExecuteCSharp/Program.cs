/*
 * Compiles C# text supplied in a URL-encoded data file and either reports compile errors or runs
 * it, then writes a URL-encoded result file. Main reads the input with FromStringAssignment and
 * wraps the code pieces in a fixed class template. It builds an in-memory assembly with Compile,
 * then invokes the generated method with dictIn and dictOut. It serialises dictOut with
 * ToStringAssignment. Keys "methodbody", "namespaces", "classmethods" and "referencedassemblies"
 * steer compilation, and every other key becomes input for the compiled code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace ExecuteCSharp
{
    class Program
    {
        /// <summary>
        /// Template text placed after the "namespaces" value and before "classmethods", so those
        /// methods become members of DynamicInvokeable.
        /// </summary>
        private static readonly String g_strPlainSourceBegin = "using System;\r\nusing System.Text;\r\nusing System.Collections.Specialized;\r\n\r\nnamespace ExecuteCSharp\r\n{   \r\n    class DynamicInvokeable\r\n    {\r\n";
        /// <summary>
        /// Opens the invoke method whose body is the "methodbody" text; Main later looks up this
        /// type and method by name, so the names must stay in step.
        /// </summary>
        private static readonly String g_strMethodBegin = "\r\n        public void invoke(StringDictionary dictIn, ref StringDictionary dictOut)\r\n        {\r\n";
        private static readonly String g_strPlainSourceEnd = "        }\r\n    }\r\n}\r\n";

        /// <summary>
        /// Builds an in-memory assembly, so no output file is written, and returns the results
        /// without throwing on compile errors. Callers check Errors themselves.
        /// </summary>
        public static System.CodeDom.Compiler.CompilerResults
            Compile(String[] strReferencedAssemblies, String strSource)
        {
            System.CodeDom.Compiler.CodeDomProvider provider =
                      System.CodeDom.Compiler.CodeDomProvider.CreateProvider("CSharp");
            System.CodeDom.Compiler.CompilerParameters parameters =
                                  new System.CodeDom.Compiler.CompilerParameters();
            parameters.GenerateInMemory = true;
            // System.dll is always referenced, in addition to whatever the caller lists.
            parameters.ReferencedAssemblies.Add("System.dll");
            foreach (String strAssembly in strReferencedAssemblies)
            { 
                parameters.ReferencedAssemblies.Add(strAssembly); 
            }
            return provider.CompileAssemblyFromSource(parameters, strSource);
        }

        private static void Main(string[] args)
        {
            String strUsage = "usage:\r\n    ExecuteCSharp [option] [datafile] [resultfile]\r\n\r\n    -c  compile (to verify)\r\n    -r  compile and run\r\n\r\n    datafile = Filename containing UTF-8 UrlEncoded parameters [key=value[&....[&keyN=valueN]\r\n        mandatory keys\r\n            methodbody - the body of the main method to run taking StringDictionary dictIn as input and dictOut as output\r\n\r\n        optional keys\r\n            namespaces - all namespaces used by the code given including using keyword\r\n            classmethods - all additional method definitions that are called by the given methodbody\r\n            referencedassemblies - all referenced assemblies. For GAC assemblies only the filename otherwise the full path is required\r\n\r\n\r\n        other keys\r\n            All other keys will end up as key=value pairs in the dictIn StringDictionary of the methodbody\r\n";
            // With fewer than three arguments, or an option other than -c or -r, only the usage
            // text is printed and no result file is written.
            if (args.Length < 3)
            {
                Console.Out.Write(strUsage);
                return;
            }

            bool bCompileOnly = args[0] == "-c";
            bool bCompileAndRun = args[0] == "-r";
            if (!bCompileOnly && !bCompileAndRun)
            {
                Console.Out.Write(strUsage);
                return;
            }

            // read input
            System.Collections.Specialized.StringDictionary dictIn =
                          new System.Collections.Specialized.StringDictionary();
            FileStream fsDataIn = new FileStream(args[1], FileMode.Open);
            byte[] buf = new byte[4096];
            int nBytesRead = 0;
            String strDataIn = "";
            // Each chunk of up to 4096 bytes is decoded as ASCII and appended, so the whole file
            // is held as one string before parsing.
            while ((nBytesRead = fsDataIn.Read(buf, 0, buf.Length)) > 0)
            {
                strDataIn += Encoding.ASCII.GetString(buf, 0, nBytesRead);
            }
            fsDataIn.Close();
            FromStringAssignment(strDataIn, ref dictIn);

            // check mandatory data
            if (!dictIn.ContainsKey("methodbody"))
            {
                Console.Out.Write(strUsage);
                return;
            }

            // compile
            String[] aReferencedAssemblies = new String[0];
            // CRLF is normalised first, so one assembly per line works with either line ending.
            if( dictIn.ContainsKey("referencedassemblies") )
            {
                aReferencedAssemblies =
                    dictIn["referencedassemblies"].Replace("\r\n", "\n").Split(new[] { '\n' });
            }
            // A missing key reads as null from StringDictionary, and concatenating null adds
            // nothing, so both optional parts may be absent. Compile error line numbers count from
            // the top of this assembled text, including the namespaces and template lines.
            String strSource = dictIn["namespaces"] + g_strPlainSourceBegin
                + dictIn["classmethods"] + g_strMethodBegin + dictIn["methodbody"] + g_strPlainSourceEnd;
            System.CodeDom.Compiler.CompilerResults compRes
                  = Compile(aReferencedAssemblies, strSource);

            // process result
            System.Collections.Specialized.StringDictionary dictOut =
                                 new System.Collections.Specialized.StringDictionary();
            // Starts as "error" and is set to "success" only on a clean compile or a completed
            // invoke.
            dictOut["result"] = "error";
            if (bCompileOnly)
            {
                if (compRes.Errors.HasErrors)
                {
                    String strErrors = "";
                    foreach (System.CodeDom.Compiler.CompilerError err in compRes.Errors)
                    {
                        if (strErrors.Length > 0)
                            strErrors += "\n";
                        strErrors = strErrors + "Error " + err.ErrorNumber + " on line " + err.Line + ": " + err.ErrorText;
                    }
                    dictOut["errors"] = strErrors;
                }
                else
                {
                    dictOut["result"] = "success";
                }
            }
            else
            {
                // cleanup dictIn
                dictIn.Remove("methodbody");
                dictIn.Remove("namespaces");
                dictIn.Remove("classmethods");
                // Only the remaining keys reach the compiled code in dictIn.
                dictIn.Remove("referencedassemblies");

                // compile and run
                try
                {
                    Object objInvokeable = compRes.CompiledAssembly.CreateInstance("ExecuteCSharp.DynamicInvokeable");
                    // The argument array is not read back, so assigning a new dictionary to
                    // dictOut inside invoke is lost. Only changes to the passed instance reach the
                    // result file.
                    objInvokeable.GetType().GetMethod("invoke").Invoke(objInvokeable, new Object[] { dictIn, dictOut });
                    dictOut["result"] = "success";
                }
                catch (Exception e)
                {
                    // Reflection wraps exceptions thrown by invoke, so the inner exception's
                    // message is preferred when present.
                    dictOut["errors"] = (e.InnerException ?? e).Message;
                }
            }


            // write output
            FileStream fsDataOut = new FileStream(args[2], FileMode.Create, FileAccess.Write);
            // FileMode.Create overwrites any existing result file.
            byte[] bufOut = Encoding.ASCII.GetBytes(ToStringAssignment(ref dictOut));
            fsDataOut.Write(bufOut, 0, bufOut.Length);
            fsDataOut.Close();
        }

        private static String ToStringAssignment(ref System.Collections.Specialized.StringDictionary dict)
        {
            StringBuilder sb = new StringBuilder();
            // Keys come out lowercased, because StringDictionary stores them that way.
            foreach (System.Collections.DictionaryEntry myDE in dict)
            {
                if (sb.Length > 0)
                    sb.Append("&");
                sb.Append(System.Web.HttpUtility.UrlEncode(myDE.Key.ToString()) + "=" + System.Web.HttpUtility.UrlEncode(myDE.Value.ToString()));
            }
            return sb.ToString();
        }

        private static void FromStringAssignment(String str, ref System.Collections.Specialized.StringDictionary dict)
        {
            // Splits on "&" and then "=". A pair is kept only when it has exactly two parts, so
            // "a=1&b&c=x=y" keeps just a. Decoding turns "+" into a space and %XX escapes into
            // characters. A repeated key makes Add throw.
            String[] aArray = str.Split(new String[] { "&" }, StringSplitOptions.None);
            foreach (String strVal in aArray)
            {
                String[] aKeyValue = strVal.Split(new String[] { "=" }, StringSplitOptions.None);
                if (aKeyValue.Length == 2)
                {
                    dict.Add(System.Web.HttpUtility.UrlDecode(aKeyValue[0]), System.Web.HttpUtility.UrlDecode(aKeyValue[1]));
                }
            }
        }
    }
}
