// Stand-in for a Zebra label printer's web preview: a plain HTTP server that answers the three
// requests zplconverter makes and draws the posted ZPL (^FO positions, ^FD text, ^GB boxes) on a
// white 4x6 inch label at 203 dpi. All other ZPL is ignored.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;

namespace ZebraPrinter
{
    class Program
    {
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + (args.Length > 0 ? args[0] : "127.0.0.1") + ":80/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                using (HttpListenerResponse response = context.Response)
                {
                    byte[] body;
                    try
                    {
                        body = Answer(context.Request, response);
                    }
                    catch (Exception e)
                    {
                        // ZPL that cannot be drawn, e.g. a non-numeric ^FO, answers like a failing printer.
                        response.StatusCode = 500;
                        body = Encoding.UTF8.GetBytes(e.Message);
                    }
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        private static byte[] Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/zpl")
            {
                Dictionary<string, string> form = new Dictionary<string, string>();
                foreach (string pair in new StreamReader(request.InputStream).ReadToEnd().Split('&'))
                {
                    string[] parts = pair.Split(new[] { '=' }, 2);
                    form[parts[0]] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty;
                }
                Labels[form["oname"]] = form["data"];
                return Html("<div><img src=\"png?prev=Y&amp;dev=R&amp;oname=" + form["oname"] + "&amp;otype=PNG\" alt=\"R:" + form["oname"] + ".PNG\"></div>");
            }
            if (path == "/png" && Labels.ContainsKey(request.QueryString["oname"] ?? string.Empty))
            {
                response.ContentType = "image/png";
                return Draw(Labels[request.QueryString["oname"]]);
            }
            if (path == "/")
            {
                return Html("<h1>Zebra Technologies\r\nZT410-203dpi ZPL</h1>");
            }
            response.StatusCode = 404;
            return new byte[0];
        }

        private static byte[] Html(string body)
        {
            return Encoding.UTF8.GetBytes("<html><head><title>Zebra</title></head><body>" + body + "</body></html>");
        }

        private static byte[] Draw(string zpl)
        {
            using (Bitmap label = new Bitmap(812, 1218))
            using (Graphics graphics = Graphics.FromImage(label))
            using (Font font = new Font(FontFamily.GenericSansSerif, 30, GraphicsUnit.Pixel))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.Clear(Color.White);
                int x = 0, y = 0;
                foreach (string command in zpl.Split('^'))
                {
                    string[] numbers = command.Length > 2 ? command.Substring(2).Split(',') : new string[0];
                    if (command.StartsWith("FO"))
                    {
                        x = int.Parse(numbers[0]);
                        y = int.Parse(numbers[1]);
                    }
                    else if (command.StartsWith("FD"))
                    {
                        graphics.DrawString(command.Substring(2), font, Brushes.Black, x, y);
                    }
                    else if (command.StartsWith("GB"))
                    {
                        int w = int.Parse(numbers[0]), h = int.Parse(numbers[1]), t = int.Parse(numbers[2]);
                        graphics.FillRectangle(Brushes.Black, x, y, w, t);
                        graphics.FillRectangle(Brushes.Black, x, y + h - t, w, t);
                        graphics.FillRectangle(Brushes.Black, x, y, t, h);
                        graphics.FillRectangle(Brushes.Black, x + w - t, y, t, h);
                    }
                }
                label.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
