/*
 * Three speed tests share one pattern: check the requested size or duration, work in 4 MiB chunks
 * or poll worker tasks, send percent progress and throttled Sample records through Report, and
 * return a summary string. Read only reads an existing file up to a size cap. Cpu hashes a fixed 1
 * MiB buffer with SHA-256 on several tasks until time runs out, checking each result against the
 * first hash. Disk writes random data to a new file with write-through, reads it back, compares it
 * and deletes it in finally. Cancellation is checked at each chunk and raised as
 * OperationCanceledException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace DriverBox{internal static class ToolBenchmarks{
 /// <summary>
 /// Speed is cumulative bytes over total elapsed time, so it is the stage average and not an
 /// instant rate: 200 MiB after 2 s gives 100. Math.Max avoids dividing by zero at the very start.
 /// </summary>
 private static void Report(Action<Sample> callback,string phase,long bytes,Stopwatch watch,string source){
  if(callback!=null)callback(new Sample{UtcTicks=DateTime.UtcNow.Ticks,Phase=phase,
    MiBPerSecond=bytes/1048576.0/Math.Max(0.000001,watch.Elapsed.TotalSeconds),Source=source});}
 public static string Read(string path,int megabytes,CancellationToken stop,
  Action<int> progress,Action<Sample> sample=null){
  if(megabytes<64||megabytes>4096)throw new ArgumentOutOfRangeException("megabytes");
  stop.ThrowIfCancellationRequested();
  using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,4*1024*1024,FileOptions.SequentialScan)){
   // A file shorter than the requested size is read in full: a 100 MiB file with megabytes 512
   // reads 100 MiB.
   long toRead=Math.Min(input.Length,megabytes*1024L*1024L);if(toRead==0)throw new IOException("Для теста нужен непустой файл.");
   var buffer=new byte[4*1024*1024];var watch=Stopwatch.StartNew();long read=0,lastMs=0;
   while(read<toRead){stop.ThrowIfCancellationRequested();int n=input.Read(buffer,0,(int)Math.Min(buffer.Length,toRead-read));
    // Zero bytes before toRead is reached means the file became shorter while it was being read.
    if(n==0)throw new IOException("Файл изменился или чтение завершилось раньше ожидаемого.");
    read+=n;if(progress!=null)progress((int)(read*100/toRead));
    // Samples go out at most once per 200 ms, plus one final sample when the read completes.
    if(watch.ElapsedMilliseconds-lastMs>=200||read==toRead){lastMs=watch.ElapsedMilliseconds;
     Report(sample,"Тест чтения",read,watch,"средняя скорость этапа · файловый кэш возможен");}
   }
   return string.Format("Только чтение: {0:F1} МиБ, {1:F1} МиБ/с.\r\n"+
    "Файл открыт только для чтения и не изменён. Чтение может использовать кэш Windows.",toRead/1048576.0,
    toRead/1048576.0/Math.Max(0.000001,watch.Elapsed.TotalSeconds));}}
 public static string Cpu(int seconds,int threads,CancellationToken stop,Action<int> progress,Action<Sample> sample=null){
  if(seconds<1||seconds>300||threads<1||threads>Environment.ProcessorCount)throw new ArgumentOutOfRangeException();
  long iterations=0;var watch=Stopwatch.StartNew();var tasks=new Task[threads];
  // Each task has its own buffer and hash object. Only iterations is shared, and it is only
  // changed through Interlocked.
  for(int t=0;t<threads;t++)tasks[t]=Task.Run(()=>{
   var data=new byte[1024*1024];for(int i=0;i<data.Length;i++)data[i]=(byte)i;
   using(var hash=SHA256.Create()){var expected=hash.ComputeHash(data);
    // Running out of time or being cancelled ends the loop quietly. Cancellation is thrown after
    // the wait below.
    while(watch.Elapsed.TotalSeconds<seconds&&!stop.IsCancellationRequested){
     if(!hash.ComputeHash(data).SequenceEqual(expected))throw new IOException("Ошибка контрольного вычисления CPU.");
     Interlocked.Increment(ref iterations);}}});
  // Polls every 250 ms until all tasks finish. Progress is capped at 99 until then. A failed task
  // makes WaitAll throw.
  while(!Task.WaitAll(tasks,250)){
   if(progress!=null)progress((int)Math.Min(99,watch.Elapsed.TotalSeconds*100/seconds));
   // Each iteration hashes exactly 1 MiB, so bytes equal iterations*1048576, and the returned
   // MiB/s is iterations per second.
   Report(sample,"CPU SHA-256",Interlocked.Read(ref iterations)*1048576L,watch,"средняя пропускная способность SHA-256");}
  stop.ThrowIfCancellationRequested();if(progress!=null)progress(100);
  Report(sample,"CPU SHA-256",Interlocked.Read(ref iterations)*1048576L,watch,"средняя пропускная способность SHA-256");
  return string.Format("CPU: {0} потоков, {1:F1} с.\r\nSHA-256: {2:F1} МиБ/с. Контрольные вычисления совпали.\r\n"+
   "Это тест нагрузки, а не полная диагностика исправности процессора.",threads,
   watch.Elapsed.TotalSeconds,iterations/watch.Elapsed.TotalSeconds);}
 public static string Disk(string folder,int megabytes,CancellationToken stop,
  Action<int> progress,Action<Sample> sample=null){
  if(megabytes<64||megabytes>4096)throw new ArgumentOutOfRangeException("megabytes");
  var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder)));
  long byteSize=megabytes*1024L*1024L;
  // Needs 256 MiB of free space beyond the test file itself.
  if(drive.AvailableFreeSpace<byteSize+256*1024*1024)throw new IOException("Недостаточно свободного места для временного тестового файла.");
  string path=Path.Combine(folder,"DriverBox-speed-"+Guid.NewGuid().ToString("N")+".tmp");
  var buffer=new byte[4*1024*1024];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(buffer);
  var watch=Stopwatch.StartNew();bool created=false;long lastMs=0;
  // CreateNew refuses an existing name. created is set only after the open succeeds, so finally
  // deletes only a file this call made.
  try{using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,
     buffer.Length,FileOptions.WriteThrough|FileOptions.SequentialScan)){
    created=true;long written=0;
    while(written<byteSize){stop.ThrowIfCancellationRequested();int n=(int)Math.Min(buffer.Length,byteSize-written);
     // The write phase covers 0–50% of the progress.
     output.Write(buffer,0,n);if(progress!=null)progress((int)((written+n)*50/byteSize));
     if(watch.ElapsedMilliseconds-lastMs>=200){lastMs=watch.ElapsedMilliseconds;
      Report(sample,"Тест записи",written+n,watch,"WriteThrough · средняя скорость этапа");}
     written+=buffer.Length;}
    // Flush(true) pushes the data to the device before the write time is taken, so writeSpeed
    // includes the flush.
    output.Flush(true);double writeSpeed=megabytes/watch.Elapsed.TotalSeconds;
    Report(sample,"Тест записи",byteSize,watch,"WriteThrough + Flush · средняя скорость этапа");
    // Rewinds the same stream and restarts the watch, so the read speed is timed on its own.
    output.Position=0;watch.Restart();lastMs=0;var check=new byte[buffer.Length];long read=0;
    while(read<byteSize){stop.ThrowIfCancellationRequested();int n=(int)Math.Min(check.Length,byteSize-read);int got=0;
	     // Read may return fewer bytes than asked for, so it is repeated until the chunk is full.
	     while(got<n)
	     {
		     int l=output.Read(check,got,n-got);
		     if(l==0)throw new IOException("Неполное чтение тестового файла.");
		     got+=l;
	     }
     // Every chunk was written from the same buffer, so each chunk read back is compared with the
     // start of buffer.
     for(int i=0;i<n;i++)if(buffer[i]!=check[i])throw new IOException("Записанные и прочитанные данные не совпадают.");
     // The read phase covers 50–100%: after 32 of 64 MiB this gives 50+32*50/64=75.
     if(progress!=null)progress((int)(50+(read+n)*50/byteSize));
     if(watch.ElapsedMilliseconds-lastMs>=200||read+n==byteSize){lastMs=watch.ElapsedMilliseconds;
      Report(sample,"Тест чтения",read+n,watch,"проверка данных · файловый кэш возможен");}
     read+=check.Length;}
    return string.Format("Тестовый файл {0} МиБ.\r\nЗапись с WriteThrough: {1:F1} МиБ/с.\r\n"+
     "Чтение с проверкой данных: {2:F1} МиБ/с.\r\nЧтение может использовать кэш Windows; "+
     "это файловый тест выбранного тома. Файл удалён после теста.",megabytes,writeSpeed,
     megabytes/watch.Elapsed.TotalSeconds);}
  }finally{if(created&&File.Exists(path))File.Delete(path);}}
	    /// <summary>
	    /// UtcTicks holds the DateTime.UtcNow tick count at the moment of the report. MiBPerSecond
	    /// is the stage average computed by Report.
	    /// </summary>
	    internal sealed class Sample{public string Phase,Source;public double MiBPerSecond;public long UtcTicks;}
}}
