using System.CodeDom.Compiler;
using Microsoft.CSharp;
using Replay.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Replay.Common.Implementation.Diagnostics
{
   /// <summary>
   /// Provides the ability to call a method out of process
   /// </summary>
   public class OutOfProcRunner : IOutOfProcRunner
   {
      private const string TemplateFileName = "OutOfProcHostTemplate.cs";
      private const string TemplatePlaceholder = "{METHOD CALL GOES HERE}";
      private const string ApplicationNamePlaceholder = "{APPLICATIONNAME}";
      private const string ProductNamePlaceholder = "{PRODUCTNAME}";
      private const string TypeNamePlaceholder = "{TYPENAME}";
      private const string MethodNamePlaceholder = "{METHODNAME}";

      /// <summary>
      /// Call a method that is identified only at runtime, running the method in a new process
      /// </summary>
      /// <param name="type">The type containing the method to be called</param>
      /// <param name="methodName">The name of the method to be called</param>
      /// <param name="arguments">The arguments to the method being called</param>
      /// <returns>The process running the out-of-process method call</returns>
      public Process CallMethodOutOfProcess(Type type, string methodName, string[] arguments)
      {
         _logger.Debug("Preparing to call {0}.{1} out of process with arguments '{2}'", type.FullName, methodName,
                       arguments == null ? string.Empty : string.Join("','", arguments));

         // Validate that the method can be called with the provided input, and generate C# source code to invoke the method
         ValidateMethodCall(type, methodName, arguments);
         // Arguments are embedded as string literals in the generated source, so validation must
         // run first: it guarantees every parameter is a string and the counts match, which is
         // what makes that quoting valid.
         string programCode = GenerateMethodCallCode(type, methodName, arguments);

         // Compilation and launch both depend on the generated source; a compile error surfaces
         // here as ArgumentException before any process is started.
         string executablePath = GenerateExecutable(type, programCode);

         // The caller owns the returned Process and is responsible for waiting on it and disposing
         // it; the method call itself runs asynchronously in that process.
         Process process = LaunchExecutable(type, executablePath);

         return process;
      }

      /// <summary>
      /// Validates whether the specified method can be called with the provided arguments
      /// </summary>
      ///<exception cref="ArgumentException"/>
      private static void ValidateMethodCall(Type type, string methodName, string[] arguments)
      {
         // Only public static methods qualify because the generated program calls the method by
         // type name with no instance. If several overloads share the name, GetMethod throws
         // AmbiguousMatchException.
         MethodInfo method = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public);
         if (method == null)
         {
            throw new ArgumentException(DiagnosticsLocalization.NoPublicStaticMethodByThatName);
         }

         // A null argument array is treated the same as an empty one, so a parameterless method
         // may be called with either.
         if (method.GetParameters().Length != (arguments == null ? 0 : arguments.Length))
         {
            throw new ArgumentException(DiagnosticsLocalization.ArgumentCountDoesNotMatchNumberSpecified);
         }

         foreach (ParameterInfo param in method.GetParameters())
         {
            if (param.ParameterType != typeof(string))
            {
               throw new ArgumentException(DiagnosticsLocalization.TheMethodArgumentsAreNotAllOfTypeString);
            }
         }

         _logger.Debug("Method '{0}' on '{1}' is eligible for an out-of-process call", methodName, type);
      }
      
      /// <summary>
      /// Generates C# code that, when executed, will call the specified method with the specified arguments
      /// </summary>
      /// <remarks>
      /// The method call is inserted into a template embedded in this assembly, together with the application name,
      /// product name, type name and method name.
      /// </remarks>
      /// <param name="type">The type containing the method to be called</param>
      /// <param name="methodName">The name of the method to be called</param>
      /// <param name="arguments">The arguments to the method being called</param>
      private static string GenerateMethodCallCode(Type type, string methodName, string[] arguments)
      {
         StringBuilder template = GetTemplate();

         StringBuilder methodCall = new StringBuilder();
         methodCall.AppendFormat(CultureInfo.InvariantCulture, "{0}.{1}(", type.FullName, methodName);
         if (arguments != null && arguments.Any())
         {
            // Each argument is escaped and wrapped in quotes, then joined with "," between them.
            // For example, a b"c becomes "a","b\"c", giving Type.Method("a","b\"c");.
            methodCall.AppendFormat(CultureInfo.InvariantCulture, @"""{0}""", string.Join(@""",""", arguments.Select(x => EscapeStringLiteral(x))));
         }
         methodCall.AppendLine(");");

         // The method call is substituted first, before the name placeholders. Names inside an
         // argument that look like placeholders, such as {TYPENAME}, are therefore also replaced
         // by the later substitutions.
         template.Replace(TemplatePlaceholder, methodCall.ToString());

         AssemblyProductAttribute productAttribute = Assembly.GetExecutingAssembly()
                                                             .GetCustomAttributes(typeof(AssemblyProductAttribute), false)
                                                             .Cast<AssemblyProductAttribute>()
                                                             .SingleOrDefault();
         // This is a fallback label used when the assembly carries no product attribute;
         // SingleOrDefault throws if more than one is present.
         string productString = productAttribute == null ? "Rapid Recovery" : productAttribute.Product;

         AssemblyTitleAttribute titleAttribute = Assembly.GetExecutingAssembly()
                                                         .GetCustomAttributes(typeof(AssemblyTitleAttribute), false)
                                                         .Cast<AssemblyTitleAttribute>()
                                                         .SingleOrDefault();
         string applicationNameString = titleAttribute == null ? "Rapid Recovery" : titleAttribute.Title;
         
         template.Replace(ApplicationNamePlaceholder, applicationNameString);
         template.Replace(ProductNamePlaceholder, productString);
         template.Replace(TypeNamePlaceholder, type.FullName);
         template.Replace(MethodNamePlaceholder, methodName);

         _logger.Debug("Generated source code file to call {0}.{1}", type.FullName, methodName);
         return template.ToString();
      }

      /// <summary>
      /// This converts raw text into the body of a regular C# string literal so that it compiles
      /// back to the same characters.
      /// </summary>
      private static string EscapeStringLiteral(string literal)
      {
         StringBuilder escaped = new StringBuilder(literal);
         foreach (KeyValuePair<string, string> kvp in _stringEscapeCodes)
         {
            escaped.Replace(kvp.Key, kvp.Value);
         }

         return escaped.ToString();
      }

      /// <summary>
      /// The backslash entry must be applied before the others; otherwise the backslashes added by
      /// later escapes would be doubled again. Dictionary enumeration order is not guaranteed by
      /// contract, so this ordering relies on insertion order being preserved.
      /// </summary>
      private static readonly Dictionary<string, string> _stringEscapeCodes = new Dictionary<string, string>
                                                                              {
                                                                                 {@"\", @"\\"},
                                                                                 {"\t", @"\t"},
                                                                                 {"\n", @"\n"},
                                                                                 {"\r", @"\r"},
                                                                                 {"\"", @"\"""},
                                                                                 {"\0", @"\0"},
                                                                                 {"\a", @"\a"},
                                                                                 {"\b", @"\b"},
                                                                                 {"\f", @"\f"},
                                                                                 {"\v", @"\v"},
                                                                              };

      /// <summary>
      /// Pulls the template code for running a method out of process from its embedded resource
      /// </summary>
      private static StringBuilder GetTemplate()
      {
         string resourcePath = typeof(OutOfProcRunner).Namespace + "." + TemplateFileName;
         // GetManifestResourceStream returns null when the resource name does not match, and the
         // reader would then throw. The name is the namespace plus the file name, so moving this
         // class to another namespace breaks the lookup.
         using (Stream templateStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
         {
            StreamReader reader = new StreamReader(templateStream);
            StringBuilder template = new StringBuilder();
            template.Append(reader.ReadToEnd());
            return template;
         }
      }

      /// <summary>
      /// Generates an executable that, when run, will execute a call to the given method.
      /// </summary>
      /// <remarks>
      /// This method uses reflection to determine what assemblies are required for the out-of-process method call to work.
      /// It then creates a temp folder and copies the referenced assemblies that are not in the GAC to the temp folder.  
      /// </remarks>
      /// <param name="type">The type containing the method to be called</param>
      /// <param name="programCode">Source code to call the provided method once an executable has been built and run with the source code</param>
      private static string GenerateExecutable(Type type, string programCode)
      {
         // The folder is wiped and recreated for each call, unless the executable of an earlier
         // call still holds it. Two concurrent calls for the same type share this folder and can
         // delete each other's output.
         string tempDirectory = CreateTempDirectory(type);
         using (CSharpCodeProvider compilerProvider = new CSharpCodeProvider())
         {
            var compilerSettings = new CompilerParameters();
            compilerSettings.GenerateExecutable = true;
            compilerSettings.OutputAssembly = Path.Combine(tempDirectory, string.Format(CultureInfo.InvariantCulture, "OutOfProcRunner.exe"));

            // Only the target type's assembly and the logging assembly are referenced at compile
            // time; any other type the template uses must come from the framework's default
            // references.
            Assembly[] referencedAssemblies = { type.Assembly, typeof(LoggerFactory).Assembly };
            foreach (Assembly assembly in referencedAssemblies)
            {
               compilerSettings.ReferencedAssemblies.Add(GetAssemblyPath(assembly));
            }

            _logger.Debug("Compiling executable that will perform method call");
            CompilerResults results = compilerProvider.CompileAssemblyFromSource(compilerSettings, programCode);

            if (results.Errors.HasErrors)
            {
               _logger.Error("Compilation failed!");
               foreach (CompilerError error in results.Errors)
               {
                  _logger.Error("Compiler error: {0}", error);
               }

               throw new ArgumentException(DiagnosticsLocalization.TheMethodCallFailedToCompile);
            }

            _logger.Debug("Generated executable '{0}'", compilerSettings.OutputAssembly);

            // Dependencies are copied after compilation so the exe can resolve non-GAC assemblies
            // from its own folder when it starts.
            CopyReferencedAssemblies(referencedAssemblies, tempDirectory);
            return compilerSettings.OutputAssembly;
         }
      }

      private static void CopyReferencedAssemblies(Assembly[] referencedAssemblies, string tempDirectory)
      {
         foreach (Assembly assembly in referencedAssemblies)
         {
            CopyReferencedAssembly(assembly, tempDirectory);
         }
      }

      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", 
          "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "We want to trap literally ANY failure to load the assembly")]
      private static void CopyReferencedAssembly(Assembly assembly, string tempDirectory)
      {
         string assemblyPath = GetAssemblyPath(assembly);
         string tempCopyPath = Path.Combine(tempDirectory, Path.GetFileName(assemblyPath));
         // This check also stops infinite recursion on cyclic references and avoids File.Copy
         // throwing on an existing file, since overwrite is false.
         if (File.Exists(tempCopyPath))
         {
            // The assembly has already been copied.  Either a CopyReferencedAssembly operation completed from another thread,
            // or it was already copied while this operation was in the process of copying the references of the assembly that we are now copying.  
            // Either way, there is no need to copy it again.  
            return;
         }

         _logger.Debug("Copying referenced assembly '{0}' to '{1}'", assemblyPath, tempCopyPath);
         File.Copy(GetAssemblyPath(assembly), tempCopyPath, false);

         // Read the PE headers to find the next list of referenced assemblies and copy those.
         foreach (AssemblyName referencedAssemblyName in assembly.GetReferencedAssemblies())
         {
            try
            {
               Assembly referencedAssembly = Assembly.Load(referencedAssemblyName);
               // Assemblies in the GAC resolve without a local copy, so only non-GAC dependencies
               // are recursed into.
               if (!referencedAssembly.GlobalAssemblyCache)
               {
                  CopyReferencedAssembly(referencedAssembly, tempDirectory);
               }
            }
            catch (Exception e)
            {
               // Unwinding the full tree of assembly dependencies is tricky, and it's not unreasonable to think we might miss someone
               // If this actually needs to be loaded, the Process.Start call will fail - we'll add a warning to explain why and then continue on our merry way.  
               _logger.WarnException(e, "Error loading assembly '{0}', referenced by assembly '{1}'.  " +
                                        "It's likely that the out-of-process method performing will fail",
                                     referencedAssemblyName.FullName, GetAssemblyPath(assembly));
            }
         }
      }

      private static string GetAssemblyPath(Assembly assembly)
      {
         // CodeBase is a file URI; LocalPath turns it into a filesystem path and decodes escaped
         // characters such as %20.
         var codebaseUri = new Uri(assembly.CodeBase);
         string assemblyPath = codebaseUri.LocalPath;
         return assemblyPath;
      }

      /// <summary>
      /// Create a temp directory that can be written to.  
      /// </summary>
      /// <param name="type">Used to name the temp folder based on the name of the type containing the requested method</param>
      private static string CreateTempDirectory(Type type)
      {
         string processTempFolder = Path.Combine(Path.GetTempPath(), "OutOfProcRunner." + type.FullName);

         if (Directory.Exists(processTempFolder))
         {
            // This ensures we don't accidentally grab an old assembly that may not work with the currently loaded assembly
            try
            {
               Directory.Delete(processTempFolder, true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
               // The executable an earlier call launched still runs from the folder and holds its
               // files, so this call builds in a folder of its own.
               processTempFolder += "." + Guid.NewGuid().ToString("N");
            }
         }

         Directory.CreateDirectory(processTempFolder);
         return processTempFolder;
      }

      /// <summary>
      /// Launches the generated executable that will be used to run the given method
      /// </summary>
      /// <param name="type">The type of the method about to be run</param>
      /// <param name="executablePath">Path to the executable that will run the method out of process</param>
      private static Process LaunchExecutable(Type type, string executablePath)
      {
         var processStartInfo = new ProcessStartInfo(executablePath);
         // The window is created but hidden, rather than no window at all.
         processStartInfo.CreateNoWindow = false;
         processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
         // The working directory is the target assembly's folder, so relative paths inside the
         // called method resolve the same way they would in-process.
         processStartInfo.WorkingDirectory = Path.GetDirectoryName(type.Assembly.Location);
         _logger.Debug("Launching executable '{0}' with working directory '{1}'", executablePath, processStartInfo.WorkingDirectory);
         Process process = Process.Start(processStartInfo);

         if (process == null)
         {
            string errorMessage = string.Format(CultureInfo.InvariantCulture, "Cannot start the process. Executable '{0}', working directory '{1}'", executablePath, processStartInfo.WorkingDirectory);
            _logger.Error(errorMessage);
            throw new InvalidOperationException(errorMessage);
         }

         _logger.Info("Process with name: '{0}' and id: '{1}' has been started", process.ProcessName, process.Id);
         return process;
      }

      private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
   }
}
