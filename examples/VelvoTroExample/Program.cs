using System;
using System.IO;
using VelvoTro;

namespace VelvoTroExample
{
    /// <summary>
    /// Opens a product's documentation: before it is configured, for a product whose local manual
    /// the manifest lists, and for one it does not list (online help, then the documentation
    /// manager). Where no desktop can open a file or page, the outcome says so.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Show("Before Initialize", VelvoTro.VelvoTro.OpenDocumentation());

            // The local manual of the example product, listed in the manifest the reader looks at.
            Directory.CreateDirectory(DocManifestReader.DocumentationRoot);
            string index = Path.Combine(DocManifestReader.DocumentationRoot, "VelvoTroExample", "index.html");
            Directory.CreateDirectory(Path.GetDirectoryName(index));
            File.WriteAllText(index, "<html><body>VelvoTro example manual</body></html>");
            File.WriteAllText(DocManifestReader.ManifestPath, "{\"manifestVersion\":1,\"installed\":[{\"productKey\":\"VelvoTro Example\","
                + "\"displayName\":\"VelvoTro Example\",\"indexPath\":" + Quoted(index) + "}]}");

            VelvoTroConfig.Initialize("VelvoTro Example", "https://docs.example/velvotro");
            VelvoTroConfig.RegisterOnlineFallback("Unlisted Product", "https://docs.example/unlisted");
            Console.WriteLine("Manifest: " + DocManifestReader.ManifestPath);
            Console.WriteLine("Installed: VelvoTro Example " + VelvoTro.VelvoTro.IsDocumentationInstalled()
                + ", Unlisted Product " + VelvoTro.VelvoTro.IsDocumentationInstalled("Unlisted Product"));
            Show("VelvoTro Example", VelvoTro.VelvoTro.OpenDocumentation());
            Show("Unlisted Product", VelvoTro.VelvoTro.OpenDocumentation("Unlisted Product"));
        }

        static void Show(string what, DocOpenResult result)
        {
            Console.WriteLine(what + ": " + result.Outcome + " - " + result.Message);
        }

        static string Quoted(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
