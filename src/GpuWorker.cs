/*
 * Runs the Vulkan engine in a child copy of this executable and exchanges single-line messages
 * with it, each a Base64 string of UTF-8 JSON. The parent writes one Request and closes stdin. The
 * child replies with "ready", any number of "progress" lines, then one "result", or with "error"
 * at any point. ChildMain is the child side and exits with 1 after sending an error. Exchange is
 * the parent side: it enforces deadlines, checks progress values and kills the child if it is
 * still running when Exchange leaves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DriverBox
{
    internal static class GpuWorker
    {
        public const string Argument="--gpu-vulkan-worker";
        /// <summary>
        /// Serialized JSON is limited to 65536 characters. Decode also rejects any line longer than
        /// that before decoding it.
        /// </summary>
        static readonly JavaScriptSerializer Json=new JavaScriptSerializer(){MaxJsonLength=65536};
        internal sealed class Request { public string Operation; public VulkanTest.Adapter Adapter; public int Seconds; }
        internal sealed class Reply
        {
            public string Kind,Text;
            public List<VulkanTest.Adapter> Adapters;
            public GpuTest.Progress Progress;
        }
        /// <summary>
        /// Base64 keeps each message on one line, whatever characters the JSON contains.
        /// </summary>
        static string Encode(object obj){return Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(obj)));}
        static T Decode<T>(string line)
        {
            if(line==null || line.Length>65536) throw new IOException("Некорректный ответ GPU-процесса.");
            return Json.Deserialize<T>(Encoding.UTF8.GetString(Convert.FromBase64String(line)));
        }
        /// <summary>
        /// Flushing after every reply lets the parent see progress as it happens and keeps its
        /// silence timer from expiring.
        /// </summary>
        internal static void Send(Reply reply) { Console.WriteLine(Encode(reply)); Console.Out.Flush(); }
        internal static int ChildMain()
        {
            try
            {
                // Reads exactly one request line. A closed stdin gives null, which Decode rejects.
                Request request = Decode<Request>(Console.ReadLine());
                if(request==null || (request.Operation!="list"&&request.Operation!="run"))
                    throw new IOException("Неизвестная операция GPU.");
                // "ready" goes out before any work starts, which resets the parent's silence
                // timer.
                Send(new Reply{Kind="ready"});
                if(request.Operation=="list") Send(new Reply{Kind="result",Adapters=VulkanTest.ReadAdapters()});
                else
                {
                    VulkanTest.Validate(request.Adapter,request.Seconds,CancellationToken.None);
                    // The child has no cancellation of its own. Stopping it early is left to the
                    // parent killing the process.
                    string message=VulkanTest.Run(request.Adapter,request.Seconds,CancellationToken.None,data=>Send(new Reply{Kind="progress",Progress=data}));
                    Send(new Reply{Kind="result",Text=message});
                }
                return 0;
            }
            catch(Exception ex) { Send(new Reply{Kind="error",Text="Vulkan: "+ex.Message}); return 1; }
        }
        public static List<VulkanTest.Adapter> ReadAdapters(CancellationToken token)
        {
            Request request=new Request{Operation="list"};
            // A successful exit whose result has no Adapters list is still treated as a failure.
            return Exchange(request,token,null).Adapters ?? throw new IOException("Процесс Vulkan не вернул список видеокарт.");
        }
        public static string Run(VulkanTest.Adapter adapter,int seconds,CancellationToken token,Action<GpuTest.Progress> progress)
        {
            // Validating here rejects bad input before a child process is started.
            VulkanTest.Validate(adapter,seconds,token);
            Request request=new Request{Operation="run",Adapter=adapter,Seconds=seconds};
            return Exchange(request,token,progress).Text ?? throw new IOException("Процесс Vulkan не вернул результат.");
        }
        /// <summary>
        /// With seconds = 60, the limit is 90 s overall or 15 s without any decoded line. A "list"
        /// request has Seconds = 0, so its overall limit is 30 s.
        /// </summary>
        internal static bool DeadlineExceeded(double elapsed,double silence,int seconds)
        {
            return elapsed>seconds+30 || silence>15;
        }
        static Reply Exchange(Request request,CancellationToken token,Action<GpuTest.Progress> progress)
        {
            token.ThrowIfCancellationRequested();
            // The child is this same assembly, started with Argument.
            string program=typeof(GpuWorker).Assembly.Location;
            if(string.IsNullOrEmpty(program)||!File.Exists(program)) throw new IOException("Файл DriverBox для Vulkan не найден.");
            using(ChildProcessJob job=new ChildProcessJob())
            using(Process process=new Process())
            {
                process.StartInfo=new ProcessStartInfo(program,Argument){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Path.GetDirectoryName(program)};
                // Reading and discarding stderr keeps the child from blocking on a full error
                // pipe.
                process.ErrorDataReceived+=(s,ev)=>{};
                if(!process.Start()) throw new IOException("Не удалось запустить изолированный процесс Vulkan.");
                try
                {
                    // The child is attached to the job right after start. Closing stdin after the
                    // single request ends the child's input.
                    job.Attach(process); process.BeginErrorReadLine();
                    process.StandardInput.WriteLine(Encode(request)); process.StandardInput.Close();
                    Stopwatch total=Stopwatch.StartNew(), silence=Stopwatch.StartNew();
                    // Only one ReadLineAsync is pending at a time. A new one starts only after the
                    // previous line has been handled.
                    Reply answer=null; var reading=process.StandardOutput.ReadLineAsync();
                    while(true)
                    {
                        token.ThrowIfCancellationRequested();
                        if(DeadlineExceeded(total.Elapsed.TotalSeconds,silence.Elapsed.TotalSeconds,request.Seconds))
                            throw new IOException("Vulkan-процесс не отвечает. Тест остановлен по тайм-ауту.");
                        // Waiting at most 40 ms for a line lets the loop check cancellation and
                        // deadlines in between.
                        if(!reading.Wait(40))
                            continue;
                        string line=reading.GetAwaiter().GetResult();
                        // A null line means the child closed its output, which ends the read loop.
                        if(line==null) break;
                        Reply item=Decode<Reply>(line); silence.Restart();
                        if(item==null) throw new IOException("Пустой ответ Vulkan.");
                        if(item.Kind=="error") throw new IOException(item.Text);
                        // Progress values are range-checked before reaching the callback: Percent
                        // must be 0–100, Dispatches non-negative, and Seconds finite and
                        // non-negative.
                        if(item.Kind=="progress" && item.Progress!=null)
                        {
                            if(item.Progress.Percent<0 || item.Progress.Percent>100 || item.Progress.Dispatches<0
                                || double.IsNaN(item.Progress.Seconds) || double.IsInfinity(item.Progress.Seconds) || item.Progress.Seconds<0)
                                throw new IOException("Некорректный прогресс Vulkan.");
                            if(progress!=null) progress(item.Progress);
                        }
                        else if(item.Kind=="result") answer=item;
                        else if(item.Kind!="ready") throw new IOException("Неизвестный ответ Vulkan.");
                        reading=process.StandardOutput.ReadLineAsync();
                    }
                    token.ThrowIfCancellationRequested();
                    // Success needs an exit within 2 s, exit code 0 and a "result" reply. An
                    // "error" reply has already thrown inside the loop.
                    if(!process.WaitForExit(2000) || process.ExitCode!=0 || answer==null)
                        throw new IOException("Vulkan-процесс завершился без успешного результата.");
                    return answer;
                }
                finally
                {
                    // Kills any child still running, for example after a timeout, cancellation or
                    // bad reply. InvalidOperationException, raised if the child exited in the
                    // meantime, is ignored.
                    if(!process.HasExited)
                        try { process.Kill(); process.WaitForExit(2000); }
                        catch(InvalidOperationException) { }
                }
            }
        }
    }
}
