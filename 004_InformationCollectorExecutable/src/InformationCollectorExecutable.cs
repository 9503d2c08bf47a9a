/*
 * Parses slash-style command-line arguments into a shared main-module object, loads the assembly
 * that object names, finds the first type exposing an ExecuteValidation method and invokes it with
 * that object. When ShouldImpersonate reads "TRUE" in any letter case, the call runs under another
 * user's identity through an ImpersonationModule kept in a static field, so Main can dispose it
 * after the call or in the catch block. The validation result, an impersonation failure or a
 * caught exception is each turned into a dictionary of named tests and written as XML by
 * WriteXMLExecutionResults and createNode beside the executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using System.Security.Principal;
using System.Xml;
using System.Windows.Forms;

using InformationCollectorExecutable.Modules;
using InformationCollectorCommonLib.Common;
using DatabaseInstallValidator;
using DatabaseInstallValidator.Common;
using InformationCollectorCommonLib.SqlUtils;
using InformationCollectorCommonLib.ArgumentTypes;
using InformationCollectorCommonLib;
using System.Linq;
using System.Runtime.InteropServices;


namespace InformationCollectorExecutable
{
    class InformationCollectorExecutable
    {
        /// <summary>
        /// Assigned only by GetImpersonate and disposed by Main, both after the call and in the
        /// catch block.
        /// </summary>
        static private ImpersonationModule m_ImpersonationModule;
        static private ImpersonationDetailArgs m_ImpersonationDetailArgs;

        static void Main(string[] args)
        {
            // prevents System32:cmd.exe when invoking from explorer (by directory)
            Directory.SetCurrentDirectory(System.Windows.Forms.Application.StartupPath.ToString());

            // Created before the try block so the catch block can still read AssemblyToLoad,
            // LogPathLocation and ShouldImpersonate when parsing or loading fails; its properties
            // get values only through AutoSetMembers.
            InformationCollectorCommonMainModule informationCollectorCommonMainModule = new InformationCollectorCommonMainModule();

            MethodInfo methodInfo = null;
            Type type = null;

            try
            {
                // With no arguments the process exits with OperationFailed before any XML result
                // file is written.
                if (args.Length == 0) // first validation
                {
                    Console.WriteLine("failed to parse args");
                    Environment.Exit((int)ExitCodesEnum.OperationFailed);
                }

                // Arguments are read with a slash prefix, '=' between name and value and case
                // ignored.
                ArgumentParser argumentParser = new ArgumentParser(ArgumentFormats.Slash, true);
                argumentParser.IgnoreCase = true;
                argumentParser.AssignSymbols = new char[] { '=' };
                argumentParser.AllowedPrefixes = null;

                MessageCollector.Instance.Add(SeverityType.Info, "Entering InformationCollectorExecutable.");

                argumentParser.Parse(args);
                
                MessageCollector.Instance.Add(SeverityType.Info, "InformationCollectorExecutable, callng AutoSetMembers(main).");
                // The same parsed arguments are applied to three objects in turn; SqlUtils and
                // PermissionsArgs must be assigned before their own AutoSetMembers calls so those
                // values land on the objects handed to ExecuteValidation.
                argumentParser.AutoSetMembers(informationCollectorCommonMainModule);

                informationCollectorCommonMainModule.SqlUtils = new SqlUtils();
                argumentParser.AutoSetMembers(informationCollectorCommonMainModule.SqlUtils);

                informationCollectorCommonMainModule.PermissionsArgs = new PermissionsArgs();
                argumentParser.AutoSetMembers(informationCollectorCommonMainModule.PermissionsArgs);

                MessageCollector.Instance.Add(SeverityType.Info, string.Format("InformationCollectorExecutable, loading Assembly.LoadFrom({0}) ", informationCollectorCommonMainModule.AssemblyToLoad));
                // A load failure, such as a missing file, goes to the catch block and is reported
                // as an EXCEPTION test.
                Assembly myAssembly = Assembly.LoadFrom(informationCollectorCommonMainModule.AssemblyToLoad);
                
                // Types are searched in the order GetTypes returns them, and the first one with a
                // public ExecuteValidation method is used.
                foreach (Type t in myAssembly.GetTypes())
                {
                    methodInfo = t.GetMethod("ExecuteValidation");
                    if (methodInfo != null)
                    {
                        MessageCollector.Instance.Add(SeverityType.Info, string.Format("InformationCollectorExecutable, found 'ExecuteValidation' method at Assembly.LoadFrom({0}) ", informationCollectorCommonMainModule.AssemblyToLoad));
                        type = t;
                        break;
                    }
                }

                if (methodInfo == null)
                {
                    throw new ArgumentException(string.Format("didn't find 'ExecuteValidation' method at assembly: {0}", informationCollectorCommonMainModule.AssemblyToLoad));
                }
                
                // ToUpper makes "true", "True" and "TRUE" all enable impersonation; any other
                // value runs the validation under the process's own identity.
                if (informationCollectorCommonMainModule.ShouldImpersonate.ToUpper().CompareTo("TRUE") == 0)
                {
                    if (!GetImpersonate(informationCollectorCommonMainModule.Domain, informationCollectorCommonMainModule.User, informationCollectorCommonMainModule.Password, informationCollectorCommonMainModule.Logon_Type))
                    {
                        // Only a failed attempt with logon type 5 gets a second try, with type 2;
                        // any other requested type fails at once. For example, Logon_Type=5
                        // failing and then type 2 failing leads to the OPENCONNECTION failure
                        // below.
                        if (informationCollectorCommonMainModule.Logon_Type == 5)
                        {
                            int logonType = 2;
                            if (!GetImpersonate(informationCollectorCommonMainModule.Domain, informationCollectorCommonMainModule.User, informationCollectorCommonMainModule.Password, logonType))
                            {
                                // The failure result is one test, OPENCONNECTION, with an empty
                                // Test_Result, Test_Execution "Failure" and a reason; the XML is
                                // written before Environment.Exit with GeneralFailure, so
                                // ExecuteValidation never runs.
                                Dictionary<string, Dictionary<string, string>> connectionResults = new Dictionary<string, Dictionary<string, string>>();
                                Dictionary<string, string> connectionResutls = new Dictionary<string, string>();
                                connectionResutls.Add("Test_Result", string.Empty);
                                connectionResutls.Add("Test_Execution", "Failure");
                                connectionResutls.Add("Test_Reason", "Impersonation failed for user");
                                connectionResults.Add("OPENCONNECTION", connectionResutls);
                                
                                informationCollectorCommonMainModule.Print();
                                WriteXMLExecutionResults(connectionResults, informationCollectorCommonMainModule.LogPathLocation);
                                
                                MessageCollector.Instance.ClearMessages();
                                Environment.Exit((int)ExitCodesEnum.GeneralFailure);
                            }
                        }
                        else
                        {
                            // Same OPENCONNECTION failure result and GeneralFailure exit as the
                            // retry branch above, for logon types other than 5.
                            Dictionary<string, Dictionary<string, string>> connectionResults = new Dictionary<string, Dictionary<string, string>>();
                            Dictionary<string, string> connectionResutls = new Dictionary<string, string>();
                            connectionResutls.Add("Test_Result", string.Empty);
                            connectionResutls.Add("Test_Execution", "Failure");
                            connectionResutls.Add("Test_Reason", "Impersonation failed for user");
                            connectionResults.Add("OPENCONNECTION", connectionResutls);
                            
                            informationCollectorCommonMainModule.Print();
                            WriteXMLExecutionResults(connectionResults, informationCollectorCommonMainModule.LogPathLocation);
                            
                            MessageCollector.Instance.ClearMessages();
                            Environment.Exit((int)ExitCodesEnum.GeneralFailure);
                        }
                    }
                }

                MessageCollector.Instance.Add(SeverityType.Info, string.Format("InformationCollectorExecutable, executing method 'ExecuteValidation' from assembly: {0}", informationCollectorCommonMainModule.AssemblyToLoad));
                // Invoke takes an array of parameters; args2 holds one element, args1, an object
                // array containing the main module, so ExecuteValidation receives that object
                // array as its single argument.
                object[] args1 = new object[1];
                args1.SetValue(informationCollectorCommonMainModule, 0);
                object[] args2 = { args1 };
                // Activator.CreateInstance needs a public parameterless constructor on the found
                // type; an exception thrown here or inside ExecuteValidation is handled by the
                // catch block.
                object _class = Activator.CreateInstance(type);
                Object objResult = methodInfo.Invoke(_class, args2);

                // Impersonation is undone before the results are written, so the XML files are
                // created under the process's own identity.
                if (informationCollectorCommonMainModule.ShouldImpersonate.ToUpper().CompareTo("TRUE") == 0)
                {
                    m_ImpersonationModule.Dispose();
                }

                informationCollectorCommonMainModule.Print();
                // The result must be a dictionary of dictionaries, or the cast throws into the
                // catch block. It is written twice, to the fixed path and to one with "_" plus the
                // file time appended: LogPathLocation "run.log" gives "run.xml" and "run.xml_"
                // followed by that number.
                WriteXMLExecutionResults((Dictionary<string, Dictionary<string, string>>)objResult, informationCollectorCommonMainModule.LogPathLocation);
                WriteXMLExecutionResults((Dictionary<string, Dictionary<string, string>>)objResult, informationCollectorCommonMainModule.LogPathLocation + "_" + DateTime.Now.ToFileTime());
            }
            catch (Exception exception)
            {
                // The null check is needed here because the exception may occur before
                // GetImpersonate ever ran.
                if (informationCollectorCommonMainModule.ShouldImpersonate.ToUpper().CompareTo("TRUE") == 0 && m_ImpersonationModule != null)
                {
                    m_ImpersonationModule.Dispose();
                }

                // The inner message is preferred because exceptions thrown inside
                // ExecuteValidation reach here wrapped by Invoke in a TargetInvocationException.
                string exceptionMSG = string.Empty;
                if (exception.InnerException != null)
                {
                    exceptionMSG = exception.InnerException.Message;
                }
                else
                {
                    exceptionMSG = exception.Message;
                }

                MessageCollector.Instance.Add(SeverityType.FailureAudit, string.Format("InformationCollectorExecutable, Failed during reflection of: {0} reason:{1}.", informationCollectorCommonMainModule.AssemblyToLoad, exceptionMSG));
                MessageCollector.Instance.Add(SeverityType.FailureAudit, string.Format("InformationCollectorExecutable, Failed during reflection of: {0} reason:{1}.", informationCollectorCommonMainModule.AssemblyToLoad, exception.ToString()));
                
                // The exception result holds two tests: EXCEPTION with the full exception text and
                // EXCEPTION_MSG with the short message chosen the same way as above.
                Dictionary<string, Dictionary<string, string>> exceptionTestResults = new Dictionary<string, Dictionary<string, string>>();
               
                Dictionary<string, string> exceptionResutl = new Dictionary<string, string>();
                exceptionResutl.Add("Test_Result", string.Empty);
                exceptionResutl.Add("Test_Execution", "Failure");
                exceptionResutl.Add("Test_Reason", exception.ToString());
                exceptionTestResults.Add("EXCEPTION", exceptionResutl);

                exceptionResutl = new Dictionary<string, string>();
                exceptionResutl.Add("Test_Result", string.Empty);
                exceptionResutl.Add("Test_Execution", "Failure");
                if (exception.InnerException == null)
                {
                    exceptionResutl.Add("Test_Reason", exception.Message);
                }
                else
                {
                    exceptionResutl.Add("Test_Reason", exception.InnerException.Message);
                }
                exceptionTestResults.Add("EXCEPTION_MSG", exceptionResutl);

                informationCollectorCommonMainModule.Print();

                MessageCollector.Instance.Add(SeverityType.FailureAudit, string.Format("InformationCollectorExecutable, writing failed XML to: {0}", informationCollectorCommonMainModule.LogPathLocation));

                // Unlike the impersonation-failure paths, this path does not call
                // Environment.Exit, so Main simply returns after the XML is written.
                WriteXMLExecutionResults(exceptionTestResults, informationCollectorCommonMainModule.LogPathLocation);
            }
        }

        /// <summary>
        /// Each call replaces both static fields with new objects, so after a retry
        /// m_ImpersonationModule refers to the last attempt; returns false when GetImpersonation
        /// reports failure.
        /// </summary>
        private static bool GetImpersonate(string strDomainName, string strUserName, string strPassword, int intLogon_Type)
        {
            bool dWback = true;

            m_ImpersonationDetailArgs = new ImpersonationDetailArgs(strDomainName, strUserName, strPassword);
            m_ImpersonationModule = new ImpersonationModule(m_ImpersonationDetailArgs, intLogon_Type);
            MessageCollector.Instance.Add(SeverityType.Info, string.Format("InformationCollectorExecutable, callng GetImpersonation. Domain: {0} User: {1}.", strDomainName, strUserName));

            if (!m_ImpersonationModule.GetImpersonation())
            {
                MessageCollector.Instance.Add(SeverityType.FailureAudit, string.Format("InformationCollectorExecutable, Failed to: GetImpersonation."));
                dWback = false;
            }

            return dWback;
        }

        /// <summary>
        /// build XML from dictionary result obj
        /// </summary>
        /// <param name="dictTestResults">test results</param>
        /// <param name="strXMLExecutionResultsPath">xml path</param>
        private static void WriteXMLExecutionResults(Dictionary<string, Dictionary<string, string>> dictTestResults, string strXMLExecutionResultsPath)
        {   
            // The file is placed relative to the executable's directory rather than the current
            // directory, unless LogPathLocation is rooted, in which case Path.Combine returns it
            // unchanged; every ".log" in the name becomes ".xml".
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), strXMLExecutionResultsPath.Replace(".log", ".xml"));
            MessageCollector.Instance.Add(SeverityType.FailureAudit, string.Format("InformationCollectorExecutable XML path is: {0}", path));
  
            // The writer creates or overwrites the file; WriteStartDocument(true) marks it
            // standalone, and tests are written inside the nested configuration and Tests
            // elements.
            using (XmlTextWriter writer = new XmlTextWriter(path, System.Text.Encoding.UTF8))
            {
                writer.WriteStartDocument(true);
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 2;
                writer.WriteStartElement("configuration");
                writer.WriteStartElement("Tests");

                createNode(dictTestResults, writer);

                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        private static void createNode(Dictionary<string, Dictionary<string, string>> dictTestResults, XmlTextWriter writer)
        {
            // Test_Id counts from 0 in the dictionary's key order. Each test becomes a Test
            // element holding Test_Id, Test_Name and then one element per inner entry, named after
            // the entry's key; OPENCONNECTION, for example, yields Test_Id 0, Test_Name
            // OPENCONNECTION, an empty Test_Result, Test_Execution "Failure" and Test_Reason.
            List<string> testResultList = new List<string>(dictTestResults.Keys);
            int testId = 0;

            foreach (string testResultName in testResultList)
            {
                writer.WriteStartElement("Test");

                writer.WriteStartElement("Test_Id");
                writer.WriteString(testId.ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("Test_Name");
                writer.WriteString(testResultName);
                writer.WriteEndElement();

                foreach (KeyValuePair<string, string> entry in dictTestResults[testResultName])
                {
                    writer.WriteStartElement(entry.Key);
                    writer.WriteString(entry.Value);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();

                testId++;
            }
        }
    }
}
