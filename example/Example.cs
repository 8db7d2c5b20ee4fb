// Runs the calls of one update against an update server: Example.exe <http|soap> <server url>
using System;
using System.IO;
using System.Xml;
using Workload;

class Example
{
    static int failures;

    static void Main(string[] args)
    {
        try
        {
            // Update can also throw outside Run: a failed Run returns "", and Load then throws an
            // XmlException on that empty text, which lands here and ends the remaining steps.
            Update(args);
        }
        catch (Exception e)
        {
            // A failed first call counts twice, once in Run and once here, so the process exits
            // with 2.
            failures++;
            Console.WriteLine("error: " + e.Message);
        }
        // failures becomes the exit code, so 0 means every step went through.
        Environment.Exit(failures);
    }

    static void Update(string[] args)
    {
        // The tests show that the type is matched without regard to case ("HTTP" and "soap") and
        // that any other type throws an ArgumentException.
        IProvider provider = Provider.GetProvider(args[0]);
        provider.Url = args[1];
        provider.SetCredentials("example-token", "EXAMPLE", Environment.MachineName, "windows", "en");

        string packages = Run("package list", () => provider.GetWorkload(true));
        XmlElement package = Load(packages, "package");
        string manifest = Run("manifest", () => provider.GetManifest(package.GetAttribute("productId"),
            package.GetAttribute("version"), package.GetAttribute("installerId")));
        string source = new Uri(new Uri(provider.Url), Load(manifest, "installer").GetAttribute("source")).ToString();
        // If a partial file is already at this target, GetInstaller fetches only the rest (see the
        // range test in ServiceTests).
        string installer = Run("installer", () => provider.GetInstaller(package.GetAttribute("installerId"),
            source, Path.Combine("WorkloadExample", Path.GetFileName(source))));

        Status status = new Status();
        status.Value = "0";
        status.Add(new InstallerStatus(package.GetAttribute("installerId"), "installed"));
        // SetStatus and AddLogFile return nothing, so these lambdas hand Run a fixed text to
        // print.
        Run("install status", () => { provider.SetStatus(status); return "sent"; });

        string log = Path.Combine(Path.GetTempPath(), "WorkloadExample.log");
        File.WriteAllText(log, "Installed " + installer + "\n");
        Run("log upload", () => { provider.AddLogFile(log); return "sent"; });

        ((IDisposable)provider).Dispose();
    }

    /// <summary>
    /// Run prints each result and turns any exception into a printed error, a counted failure and
    /// an empty string, so the caller goes on.
    /// </summary>
    static string Run(string label, Func<string> call)
    {
        try
        {
            string result = call();
            Console.WriteLine(label + ": " + result);
            return result;
        }
        catch (Exception e)
        {
            failures++;
            Console.WriteLine(label + ": error: " + e.Message);
            return "";
        }
    }

    static XmlElement Load(string xml, string element)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xml);
        return (XmlElement)doc.GetElementsByTagName(element)[0];
    }
}
