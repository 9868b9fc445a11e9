// Stand-in for two outside servers that cannot be had: the remote management server (every
// request a multipart POST to one URL, its "XmlFormat" part a <KWS Func Site Client Version>
// document; answered "OK\r\n" with the function's data, or "BADDATA\r\n<reason>" for a record
// it will not take) and the video portal (SOAP 1.1 at /services/v1_1/VidyoPortalUserService).
// Usage: ManagementServer <port> [content=<folder>] [settings=<file>] [directory=<file>] [delta=<s>];
// it serves http://127.0.0.1:<port>/ until its standard input closes. Each request is logged on
// standard output. A line on the input naming a command number (4 screenshot, 5 content update,
// 6 heartbeat, ...) is the answer to the next command poll; with none queued the answer is 0.
// The content folder's files are listed for a content update (size and MD5 from the files) and
// served at /content/<path>; the settings file is served at /settings; the directory file lists
// the portal's members ("member <id> <extension> <email> <display name>") and rooms
// ("room <conference id> <extension> <name>").
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

static class ManagementServer
{
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Portal = "http://portal.vidyo.com/user/v1_1";
    static readonly BlockingCollection<string> Commands = new BlockingCollection<string>();
    static readonly Dictionary<string, string> Options = new Dictionary<string, string>();
    static string _prefix;

    static void Main(string[] args)
    {
        foreach (string option in args.Skip(1))
            Options[option.Substring(0, option.IndexOf('='))] = option.Substring(option.IndexOf('=') + 1);
        var listener = new HttpListener();
        _prefix = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
        listener.Prefixes.Add(_prefix);
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception ex) { Console.WriteLine("failed: " + ex.Message); context.Response.StatusCode = 500; context.Response.Close(); }
            }
        }) { IsBackground = true }.Start();
        Console.WriteLine("Listening on " + _prefix);
        string line;
        while ((line = Console.ReadLine()) != null)
            if (int.TryParse(line.Trim(), out int command))
                Commands.Add(command.ToString());
        listener.Stop();
    }

    static void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath;
        if (context.Request.HttpMethod == "GET")
        {
            string file = path.StartsWith("/content/") && Options.ContainsKey("content") ? Path.Combine(Options["content"], Uri.UnescapeDataString(path.Substring(9)))
                : path == "/settings" && Options.ContainsKey("settings") ? Options["settings"] : null;
            Console.WriteLine("GET " + path + (file != null && File.Exists(file) ? "" : " (not found)"));
            if (file == null || !File.Exists(file))
                context.Response.StatusCode = 404;
            else
                Reply(context, File.ReadAllBytes(file));
            context.Response.Close();
            return;
        }
        byte[] body;
        using (var stream = new MemoryStream())
        {
            context.Request.InputStream.CopyTo(stream);
            body = stream.ToArray();
        }
        if (path.EndsWith("/VidyoPortalUserService"))
            Reply(context, Encoding.UTF8.GetBytes(PortalAnswer(context, XDocument.Parse(Encoding.UTF8.GetString(body)))));
        else
            Reply(context, Encoding.UTF8.GetBytes(ServerAnswer(Parts(context.Request.ContentType, body))));
        context.Response.Close();
    }

    static void Reply(HttpListenerContext context, byte[] bytes)
    {
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>The parts of a multipart/form-data body, by name.</summary>
    static Dictionary<string, byte[]> Parts(string contentType, byte[] body)
    {
        byte[] boundary = Encoding.ASCII.GetBytes("--" + contentType.Substring(contentType.IndexOf("boundary=") + 9).Trim('"'));
        var parts = new Dictionary<string, byte[]>();
        var starts = new List<int>();
        for (int i = 0; i + boundary.Length <= body.Length; i++)
            if (body.Skip(i).Take(boundary.Length).SequenceEqual(boundary))
                starts.Add(i);
        for (int p = 0; p + 1 < starts.Count; p++)
        {
            int begin = starts[p] + boundary.Length + 2, end = starts[p + 1] - 2;
            string head = Encoding.UTF8.GetString(body, begin, Math.Min(end - begin, 512));
            int headEnd = head.IndexOf("\r\n\r\n");
            int nameAt = head.IndexOf("name=\"") + 6;
            string name = head.Substring(nameAt, head.IndexOf('"', nameAt) - nameAt);
            int dataAt = begin + Encoding.UTF8.GetByteCount(head.Substring(0, headEnd + 4));
            parts[name] = body.Skip(dataAt).Take(end - dataAt).ToArray();
        }
        return parts;
    }

    static string ServerAnswer(Dictionary<string, byte[]> parts)
    {
        XElement request = XElement.Parse(Encoding.UTF8.GetString(parts["XmlFormat"]));
        int func = (int)request.Attribute("Func");
        XElement child = request.Elements().FirstOrDefault();
        string answer = FunctionAnswer(func, child);
        Console.WriteLine("Func " + func + " site=" + (string)request.Attribute("Site") + " client=" + (string)request.Attribute("Client")
            + (parts.ContainsKey("SS") ? " SS=" + parts["SS"].Length + " bytes" : "") + " " + (child == null ? "" : child.ToString(SaveOptions.DisableFormatting))
            + " -> " + answer.Substring(0, answer.IndexOf('\r')));
        return answer;
    }

    static string FunctionAnswer(int func, XElement child)
    {
        switch (func)
        {
            case 21:
                string command;
                Commands.TryTake(out command);
                return "OK\r\n<KWS Cmd=\"" + (command ?? "0") + "\" Delta=\"" + (Options.ContainsKey("delta") ? Options["delta"] : "15") + "\"/>";
            case 14:
                return "OK\r\n" + ContentList();
            case 30:
                // A session record must end after it begins.
                if ((long)child.Attribute("session_end_ts") < (long)child.Attribute("session_begin_ts"))
                    return "BADDATA\r\nThe session ends before it begins.";
                return "OK\r\n";
            default:
                return "OK\r\n";
        }
    }

    /// <summary>The content folder's files; the version is the newest file's write time.</summary>
    static string ContentList()
    {
        string folder = Options["content"];
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
        long version = files.Select(f => new FileInfo(f).LastWriteTimeUtc.Ticks / TimeSpan.TicksPerSecond).DefaultIfEmpty(0).Max();
        var list = new XElement("KWS", new XAttribute("Ver", version % int.MaxValue));
        int id = 0;
        foreach (string file in files)
        {
            string sub = Path.GetDirectoryName(file.Substring(folder.TrimEnd('/').Length + 1)).Replace('\\', '/');
            using (var md5 = MD5.Create())
                list.Add(new XElement("F", new XAttribute("ID", ++id), new XAttribute("File", Path.GetFileName(file)), new XAttribute("SubDir", sub),
                    new XAttribute("Cmd", "copy"), new XAttribute("URL", _prefix + "content/" + (sub == "" ? "" : sub + "/")), new XAttribute("Ver", version % int.MaxValue),
                    new XAttribute("Size", new FileInfo(file).Length), new XAttribute("Hash", BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", ""))));
        }
        return list.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>search, searchByEmail and joinConference over the directory file.</summary>
    static string PortalAnswer(HttpListenerContext context, XDocument envelope)
    {
        XElement request = envelope.Root.Element(Soap + "Body").Elements().First();
        string auth = context.Request.Headers["Authorization"];
        string user = auth == null ? "" : Encoding.ASCII.GetString(Convert.FromBase64String(auth.Substring(6))).Split(':')[0];
        Console.WriteLine("Portal " + request.Name.LocalName + " user=" + user + " " + string.Concat(request.Descendants().Where(e => !e.HasElements).Select(e => e.Name.LocalName + "=" + e.Value + " ")).Trim());
        var entries = Options.ContainsKey("directory") ? File.ReadAllLines(Options["directory"]).Select(l => l.Split(new[] { ' ' }, 5)).ToList() : new List<string[]>();
        XElement answer;
        context.Response.ContentType = "text/xml; charset=utf-8";   // the answer and a fault alike
        switch (request.Name.LocalName)
        {
            case "SearchRequest":
                string query = (string)request.Descendants(Portal + "query").FirstOrDefault() ?? "";
                int limit = (int?)request.Descendants(Portal + "limit").FirstOrDefault() ?? 10;
                answer = new XElement(Portal + "SearchResponse", entries.Where(e => e[0] == "member" && (e[4].Contains(query) || e[2].Contains(query))).Take(limit).Select(Member));
                break;
            case "SearchByEmailRequest":
                string email = (string)request.Element(Portal + "emailAddress");
                answer = new XElement(Portal + "SearchByEmailResponse", entries.Where(e => e[0] == "member" && string.Equals(e[3], email, StringComparison.OrdinalIgnoreCase)).Select(Member));
                break;
            case "JoinConferenceRequest":
                string room = request.Elements().First().Value;
                if (!entries.Any(e => e[0] == "room" && (e[1] == room || e[2] == room)))
                {
                    context.Response.StatusCode = 500;
                    return new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", new XElement(Soap + "Fault",
                        new XElement("faultcode", "soap:Client"), new XElement("faultstring", "No room " + room))))).ToString();
                }
                answer = new XElement(Portal + "JoinConferenceResponse", new XElement(Portal + "OK", "OK"));
                break;
            default:
                throw new InvalidOperationException("Not a portal operation: " + request.Name.LocalName);
        }
        return new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body", answer))).ToString();
    }

    static XElement Member(string[] entry)
    {
        return new XElement(Portal + "Entity", new XElement(Portal + "entityID", entry[1]), new XElement(Portal + "displayName", entry[4]), new XElement(Portal + "extension", entry[2]));
    }
}
