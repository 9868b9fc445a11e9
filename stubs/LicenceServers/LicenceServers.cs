// Stand-in for two outside servers that cannot be had: the online licensing service (a form
// POST answered "OK\r\n<key>..." or "ERR\r\n<reason>") and the licence server (POSTs of
// "data=<request>" to /<function>.kwls, answered with a result code in the KWLS_RESULT header).
// Both always refuse. Usage: LicenceServers <port>; it serves http://127.0.0.1:<port>/ until its
// standard input closes.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

static class LicenceServers
{
    static readonly string[] KwlsFunctions = { "getversion", "request", "renew", "release" };

    static void Main(string[] args)
    {
        var listener = new HttpListener();
        string prefix = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                Answer(context);
            }
        }) { IsBackground = true }.Start();
        Console.WriteLine("Listening on " + prefix);
        Console.In.ReadToEnd();
        listener.Stop();
    }

    static void Answer(HttpListenerContext context)
    {
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();
        var form = HttpUtility.ParseQueryString(body);
        string path = context.Request.Url.AbsolutePath.Trim('/').ToLowerInvariant();

        string reply;
        if (path.EndsWith(".kwls"))
        {
            string function = path.Substring(0, path.Length - ".kwls".Length);
            if (Array.IndexOf(KwlsFunctions, function) < 0 || string.IsNullOrEmpty(form["data"]))
            {
                context.Response.AddHeader("KWLS_RESULT", "INVALIDCMD");
                reply = "Unknown licence server request.";
            }
            else
            {
                context.Response.AddHeader("KWLS_RESULT", "UNAUTHORIZED");
                reply = "This licence server grants no " + function + " requests.";
            }
        }
        else if (string.IsNullOrEmpty(form["AuthCode"]) || string.IsNullOrEmpty(form["TransNum"]))
        {
            reply = "ERR\r\nThe authorization code and the transaction number are required.";
        }
        else
        {
            reply = "ERR\r\nTransaction " + form["TransNum"] + " is not known to this licensing service.";
        }

        byte[] bytes = Encoding.UTF8.GetBytes(reply);
        context.Response.ContentType = "text/plain; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
