// Stand-in for the ADMS server, which no run here can reach: it answers every GET on
// http://127.0.0.1:PORT/ with the managed process list named on the command line, in the
// {"success": true, "processes": [...]} form that ManagedProcessManager reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AdmsStub
{
    internal static class Program
    {
        /// <summary>
        /// Usage: AdmsStub.exe PORT NAME... ; serves until Enter is pressed.
        /// </summary>
        private static void Main(string[] args)
        {
            using (HttpListener listener = Start(int.Parse(args[0]), args.Skip(1).ToArray()))
            {
                Console.WriteLine("ADMS stand-in on http://127.0.0.1:" + args[0] + "/, Enter stops it.");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Starts the listener and serves it on a worker thread; closing the listener stops it.
        /// </summary>
        public static HttpListener Start(int port, string[] processNames)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            byte[] body = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                {"success", true},
                {"processes", processNames}
            }));
            Task.Run(delegate
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch
                    {
                        return;
                    }
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }
    }
}
