// Stand-in for the HttpMultipartParser package (not served by the registries this build reaches).
// A small working multipart/form-data parser with only the members WGear calls: the constructor
// (Stream, Encoding) finds the boundary on the first line, Parameters, Files, GetParameterValue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace HttpMultipartParser
{
    public class ParameterPart
    {
        public ParameterPart(string name, string data) { Name = name; Data = data; }
        public string Name { get; }
        public string Data { get; }
    }

    public class FilePart
    {
        public FilePart(string name, string fileName, Stream data, string contentType) { Name = name; FileName = fileName; Data = data; ContentType = contentType; }
        public string Name { get; }
        public string FileName { get; }
        public Stream Data { get; }
        public string ContentType { get; }
    }

    public class MultipartFormDataParser
    {
        public List<ParameterPart> Parameters { get; } = new List<ParameterPart>();
        public List<FilePart> Files { get; } = new List<FilePart>();

        public MultipartFormDataParser(Stream stream, Encoding encoding)
        {
            byte[] body;
            using (var ms = new MemoryStream()) { stream.CopyTo(ms); body = ms.ToArray(); }

            int eol = IndexOf(body, encoding.GetBytes("\r\n"), 0);
            if (eol < 0) throw new InvalidDataException("Unable to determine boundary");
            byte[] delimiter = encoding.GetBytes("\r\n" + encoding.GetString(body, 0, eol));

            int pos = eol + 2;
            while (pos < body.Length)
            {
                int headerEnd = IndexOf(body, encoding.GetBytes("\r\n\r\n"), pos);
                int next = IndexOf(body, delimiter, pos);
                if (headerEnd < 0 || next < 0 || headerEnd > next) break;

                string headers = encoding.GetString(body, pos, headerEnd - pos);
                int start = headerEnd + 4;
                string name = Match(headers, "name=\"([^\"]*)\"");
                string fileName = Match(headers, "filename=\"([^\"]*)\"");
                if (fileName != null)
                {
                    var data = new MemoryStream(body, start, next - start, false);
                    Files.Add(new FilePart(name, fileName, data, Match(headers, "Content-Type:\\s*(\\S+)")));
                }
                else
                {
                    Parameters.Add(new ParameterPart(name, encoding.GetString(body, start, next - start)));
                }

                pos = next + delimiter.Length;
                if (pos + 1 < body.Length && body[pos] == '-' && body[pos + 1] == '-') break;   // closing boundary
                pos += 2;
            }
        }

        public string GetParameterValue(string name)
        {
            return Parameters.Find(p => p.Name == name)?.Data;
        }

        private static string Match(string input, string pattern)
        {
            var m = Regex.Match(input, pattern, RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
