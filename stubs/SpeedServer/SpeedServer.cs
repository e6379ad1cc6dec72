// Stand-in voor een publieke snelheidstest-server, voor SyveNex.SpeedTest. Luistert op
// 127.0.0.1 op de poort uit de opdrachtregel en bedient BASE/latency.txt, BASE/random4000x4000.jpg
// (willekeurige bytes) en POST's naar BASE/upload.php (inhoud gelezen en weggegooid).
// Gebruik: mono SpeedServer.exe POORT   (BASE is dan bijvoorbeeld http://127.0.0.1:POORT/speedtest)
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

static class SpeedServer
{
    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        byte[] image = new byte[4 * 1024 * 1024];
        new Random().NextBytes(image);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Snelheidstest-server luistert op http://127.0.0.1:" + port + "/");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            var th = new Thread(delegate () { Serve(ctx, image); });
            th.IsBackground = true;
            th.Start();
        }
    }

    static void Serve(HttpListenerContext ctx, byte[] image)
    {
        try
        {
            string path = ctx.Request.Url.AbsolutePath;
            byte[] body;
            if (path.EndsWith("/latency.txt"))
                body = Encoding.ASCII.GetBytes("test=test\n");
            else if (path.EndsWith("/random4000x4000.jpg"))
                body = image;
            else if (path.EndsWith("/upload.php") && ctx.Request.HttpMethod == "POST")
            {
                long size = 0;
                byte[] buf = new byte[65536];
                int n;
                while ((n = ctx.Request.InputStream.Read(buf, 0, buf.Length)) > 0) size += n;
                body = Encoding.ASCII.GetBytes("size=" + size);
            }
            else
            {
                ctx.Response.StatusCode = 404;
                body = new byte[0];
            }
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
        catch (Exception) { ctx.Response.Abort(); } // client brak de verbinding af
    }
}
