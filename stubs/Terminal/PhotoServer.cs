// Stand-in for a terminal's own web server (http://{ip}:8090{path}) from which the program
// downloads the ID-card photo the terminal took. It serves the files put into its folder.
using System.Collections.Specialized;
using System.IO;

namespace Peers
{
    public class PhotoServer : HttpStub
    {
        public readonly string Root;

        public PhotoServer(int port, string root) : base(port)
        {
            Root = root;
            Directory.CreateDirectory(root);
        }

        protected override void Answer(string method, string path, NameValueCollection query, string body, out int status, out string contentType, out byte[] response)
        {
            string file = Path.Combine(Root, path.TrimStart('/'));
            bool found = method == "GET" && !path.Contains("..") && File.Exists(file);
            status = found ? 200 : 404;
            contentType = found ? "image/jpeg" : "text/plain";
            response = found ? File.ReadAllBytes(file) : Utf8("not found");
        }
    }
}
