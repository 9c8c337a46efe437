// Stand-in for the device(s) the library drives, in place of a serial cable under socat:
//   socat PTY,link=ttyEG303,raw,echo=0 EXEC:"dotnet stubs/PsuDevice/bin/Release/net10.0/PsuDevice.dll EG303"
// A plain stand-in: a table of parameters per model with believable start values, no canned
// replies. This file picks the model named in args[0] (a Model subclass carrying a [Model("NAME")]
// attribute), splits stdin into lines on CR or LF and writes each reply to stdout.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PsuDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string wanted = args.Length > 0 ? args[0] : "";
            var models = typeof(Model).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(Model).IsAssignableFrom(t))
                .SelectMany(t => (t.GetCustomAttribute<ModelAttribute>()?.Names ?? new string[0]).Select(n => (Name: n, Type: t)))
                .ToList();
            Type type = models.FirstOrDefault(m => string.Equals(m.Name, wanted, StringComparison.OrdinalIgnoreCase)).Type;
            if (type == null)
            {
                Console.Error.WriteLine("PsuDevice: unknown model '" + wanted + "'; usage: PsuDevice MODEL, one of: "
                    + string.Join(", ", models.Select(m => m.Name)));
                return 2;
            }
            Run((Model)Activator.CreateInstance(type), Console.OpenStandardInput(), Console.OpenStandardOutput());
            return 0;
        }

        /// <summary>Until end of input: each non-empty line goes to the model, its reply is written and flushed.</summary>
        static void Run(Model model, Stream input, Stream output)
        {
            byte[] buffer = new byte[4096];
            var line = new MemoryStream();
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                foreach (byte c in buffer.Take(count))
                {
                    if (c != '\r' && c != '\n')
                    {
                        line.WriteByte(c);
                    }
                    else if (line.Length > 0)
                    {
                        string text = Encoding.Latin1.GetString(line.ToArray());
                        line.SetLength(0);
                        try
                        {
                            byte[] reply = model.Handle(text);
                            if (reply != null)
                            {
                                output.Write(reply, 0, reply.Length);
                                output.Flush();
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine("PsuDevice: '" + text + "': " + ex.Message);
                        }
                    }
                }
            }
        }
    }
}
