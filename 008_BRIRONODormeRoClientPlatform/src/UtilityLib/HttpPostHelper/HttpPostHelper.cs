using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BRIRONO.Shared.UtilityLib.HttpPostHelper
{
    /// <summary>
    /// Builds a multipart/form-data request from named parts and posts it.
    /// </summary>
    public class HttpPostHelper : IDisposable
    {
        private class Part
        {
            public string Name, FileName, ContentType;
            public Stream Data;
            public bool CloseOnDispose;
        }

        private readonly List<Part> _parts = new List<Part>();
        private readonly string _boundary = "----------" + Guid.NewGuid().ToString("N");

        public void AddFile(string name, string fileName, string content)
        {
            AddFile(name, fileName, "text/plain; charset=utf-8", new MemoryStream(Encoding.UTF8.GetBytes(content)), true);
        }

        public void AddFile(string name, string fileName, string contentType, Stream data, bool closeOnDispose)
        {
            _parts.Add(new Part { Name = name, FileName = fileName, ContentType = contentType, Data = data, CloseOnDispose = closeOnDispose });
        }

        /// <summary>Posts the parts to the URL and returns the reply's body as text.</summary>
        public string Post(string url, X509Certificate clientCertificate)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + _boundary;
            if (clientCertificate != null)
                request.ClientCertificates.Add(clientCertificate);
            using (Stream body = request.GetRequestStream())
                WriteBody(body);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private void WriteBody(Stream body)
        {
            foreach (Part part in _parts)
            {
                WriteText(body, "--" + _boundary + "\r\n"
                    + "Content-Disposition: form-data; name=\"" + part.Name + "\"; filename=\"" + part.FileName + "\"\r\n"
                    + "Content-Type: " + part.ContentType + "\r\n\r\n");
                part.Data.CopyTo(body);
                WriteText(body, "\r\n");
            }
            WriteText(body, "--" + _boundary + "--\r\n");
        }

        private static void WriteText(Stream body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            body.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            foreach (Part part in _parts)
                if (part.CloseOnDispose)
                    part.Data.Dispose();
            _parts.Clear();
        }
    }
}
