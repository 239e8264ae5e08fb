/*
 * Collects auto-start entries from Run, RunOnce and policy Run keys (machine keys in both views),
 * Winlogon Shell and Userinit values, per-user and common startup folders, auto-start services and
 * Task Scheduler tasks into one deduplicated, sorted list of Entry objects. Each removable entry
 * carries a SHA-256 Snapshot of its command, file bytes or task XML, taken when it is read. Remove
 * recomputes that hash, writes a backup under local application data, and only then deletes the
 * registry value or file, or deletes or disables the task. Read must therefore come before Remove,
 * and an entry becomes stale once its source changes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace DriverBox
{
internal static class StartupManager
{
 /// <summary>
 /// Flags a command when it names a shell or script host as a whole word, ends a token with a
 /// script extension, or contains %ComSpec% in any case. A null command is treated as empty. For
 /// example, "C:\x\cmd.exe /c y" matches, but "cmdtool.exe" does not, because the name must be
 /// followed by a space, quote, slash or the end of the text.
 /// </summary>
 public static bool IsShell(string command)
 {
  return Regex.IsMatch(command??"",
   @"(?:^|[\s""\\/])(?:cmd|powershell|pwsh|wscript|cscript|mshta)(?:\.exe)?(?:[\s""/]|$)|\.(?:cmd|bat|ps1|vbs|js)(?:[\s""]|$)",
   RegexOptions.IgnoreCase) || (command??"").IndexOf("%ComSpec%",
   StringComparison.OrdinalIgnoreCase)>=0;
 }
 /// <summary>
 /// Returns an uppercase hex digest with no separators, which is the form stored in Entry.Snapshot
 /// and compared in Remove.
 /// </summary>
 static string Hash(string text)
 {
  using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text??""))).Replace("-","");
 }
 /// <summary>
 /// Fully releases a COM wrapper and ignores null or non-COM objects, so it can run unconditionally
 /// in finally blocks.
 /// </summary>
 static void Release(object o){if(o!=null&&Marshal.IsComObject(o))Marshal.FinalReleaseComObject(o);}
 /// <summary>
 /// Joins a multi-string value with spaces so that it can be shown and hashed as one command.
 /// </summary>
 static string Display(object value)
 {
  string[] values=value as string[];return values==null?Convert.ToString(value):string.Join(" ",values);
 }
 /// <summary>
 /// Reading the value unexpanded keeps %VAR% text as it is stored, so the snapshot matches the raw
 /// value that Remove reads back. Access and IO failures are passed to the warning callback and do
 /// not stop the scan.
 /// </summary>
 static void ReadKey(List<Entry> entries,RegistryHive hive,RegistryView view,string path,bool locked,Action<string> warning)
 {
  try{
   using(RegistryKey baseKey=RegistryKey.OpenBaseKey(hive,view),key=baseKey.OpenSubKey(path))
   {
    if(key==null)return;
    // For Winlogon only Shell and Userinit are listed, and they are marked Protected so that
    // Remove refuses them.
    foreach(string name in key.GetValueNames())
     if(!locked||(name=="Shell"||name=="Userinit"))
     {
      string command=Display(key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames));
      if(string.IsNullOrWhiteSpace(command))continue;
      bool enabled=true;
      // Replaces the last path segment, so "...\CurrentVersion\RunOnce" read in the 32-bit view
      // becomes "...\CurrentVersion\Explorer\StartupApproved\Run32".
      string approved=path.Substring(0, path.LastIndexOf('\\')) + @"\Explorer\StartupApproved\" + (view == RegistryView.Registry32 ? "Run32" : "Run");
      using(RegistryKey approvedKey=baseKey.OpenSubKey(approved)){
       byte[] flags=approvedKey?.GetValue(name) as byte[];
       // A StartupApproved value of at least four bytes whose first byte is 3 or 7 marks the entry
       // as disabled, while its command stays listed.
       if(flags!=null&&flags.Length>=4&&(flags[0]==3||flags[0]==7))enabled=false;
      }
      entries.Add(new Entry{Name=name,Command=command,Kind=locked?"Winlogon (только чтение)":"Реестр",State=enabled?"Включено":"Отключено Windows",
       Trigger=path.EndsWith("RunOnce")?"Однократно при входе":"При входе",Hive=hive,View=view,RegistryPath=path,ValueName=name,
       Location=hive+@"\"+path+ " ["+view+"]",Protected=locked,Shell=IsShell(command),Snapshot=Hash(command)});
     }
   }
  }
  catch(Exception e) when(e is UnauthorizedAccessException||e is System.Security.SecurityException||e is IOException){warning?.Invoke(path+": "+e.Message);}
 }
 /// <summary>
 /// desktop.ini is skipped. Shortcuts are resolved to their target and arguments, and every other
 /// file is listed as its own path.
 /// </summary>
 static void ReadFolder(List<Entry> entries,string folder,Action<string> warning)
 {
  if(!Directory.Exists(folder))return;
  try{
   foreach(string file in Directory.GetFiles(folder))
   {
    if(Path.GetFileName(file).Equals("desktop.ini",StringComparison.OrdinalIgnoreCase))continue;
    string command=file;
    if(file.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase))
    {
     dynamic shell=null,link=null;
     // The COM shell and link objects are released even if resolving the shortcut throws. The
     // COMException is then handled by the catch below, which skips the rest of the folder.
     try{shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));link=shell.CreateShortcut(file);command=link.TargetPath+" "+link.Arguments;}
     finally{Release(link);Release(shell);}
    }
    // The snapshot hashes the file bytes rather than the resolved command, so editing a shortcut's
    // target also invalidates it.
    entries.Add(new Entry{Name=Path.GetFileName(file),Command=command,Kind="Папка автозагрузки",
     Location=file,File=file,State="Запись в папке",Trigger="При входе",Shell=IsShell(command),Snapshot=FileHash(file)});
   }
  }
  catch(Exception e) when(e is UnauthorizedAccessException||e is IOException||e is COMException){warning?.Invoke(folder+": "+e.Message);}
 }
 /// <summary>
 /// Uses the same hex format as Hash but streams the file contents.
 /// </summary>
 static string FileHash(string file){using(var sha=SHA256.Create())using(var stream=File.OpenRead(file))return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");}
 /// <summary>
 /// Returns partial results when a source fails; each failure is reported through warning rather
 /// than thrown.
 /// </summary>
 public static List<Entry> Read(bool includeWindows, Action<string> warning)
 {
  var entries=new List<Entry>();
  // The per-user keys are shared by both registry views, so only machine keys are read twice.
  foreach(RegistryHive hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine})
   foreach(RegistryView view in hive==RegistryHive.LocalMachine?new[]{RegistryView.Registry64,RegistryView.Registry32}:new[]{RegistryView.Registry64})
   {
    foreach(string path in new[]{@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run"})
     ReadKey(entries,hive,view,path,false,warning);
    ReadKey(entries,hive,view,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",true,warning);
   }
  foreach(string folder in new[]{Environment.GetFolderPath(Environment.SpecialFolder.Startup),Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)})
   ReadFolder(entries,folder,warning);
  using(RegistryKey profiles=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList")){
   // Only SIDs starting with S-1-5-21- are read, which covers domain and local accounts. Their
   // startup folders and Run keys under HKEY_USERS are read only for profiles whose hive is
   // loaded; the current user's Run keys were already read as CurrentUser.
   string self=WindowsIdentity.GetCurrent().User?.Value;
   if(profiles!=null)foreach(string sid in profiles.GetSubKeyNames())
    if(sid.StartsWith("S-1-5-21-",StringComparison.Ordinal))
    {
     using(RegistryKey user=profiles.OpenSubKey(sid)){
      string profile=Environment.ExpandEnvironmentVariables(Convert.ToString(user?.GetValue("ProfileImagePath")));
      if(!string.IsNullOrWhiteSpace(profile))ReadFolder(entries,Path.Combine(profile,@"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup"),warning);
     }
     if(!string.Equals(sid,self,StringComparison.OrdinalIgnoreCase))
      foreach(string path in new[]{@"Software\Microsoft\Windows\CurrentVersion\Run",@"Software\Microsoft\Windows\CurrentVersion\RunOnce"})
       ReadKey(entries,RegistryHive.Users,RegistryView.Registry64,sid+@"\"+path,false,warning);
    }
  }
  try{
   using(var searcher=new ManagementObjectSearcher("SELECT Name,DisplayName,PathName FROM Win32_Service WHERE StartMode='Auto'"))
   using(var services=searcher.Get())
    foreach(ManagementObject service in services)using(service){
     string cmd=Convert.ToString(service["PathName"]);
     // Services are listed only when their command looks like a shell. They get no snapshot and
     // are Protected, so Remove always rejects them.
     if(IsShell(cmd))entries.Add(new Entry{Name=Convert.ToString(service["DisplayName"]),Command=cmd,Location="Services/"+service["Name"],
      Kind="Служба (только чтение)",State="Автоматически",Trigger="При загрузке Windows",Protected=true,Shell=true});
    }
  }
  catch(ManagementException e){warning?.Invoke("Службы: "+e.Message);}
  dynamic scheduler=null,root=null;
  try{
   scheduler=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));scheduler.Connect();root=scheduler.GetFolder("\\");
   // A limit hit in ReadTasks throws IOException. It is caught here, so the entries gathered
   // before that point are kept.
   ReadTasks(root,entries,includeWindows,Stopwatch.StartNew(),0,warning);
  }
  catch(COMException e){warning?.Invoke("Планировщик: "+e.Message);}
  catch(IOException e){warning?.Invoke("Планировщик: "+e.Message);}
  finally{Release(root);Release(scheduler);}
  // Duplicates with the same kind, location and value name keep their first occurrence. Shell
  // entries sort first because true orders above false in a descending sort, then entries sort by
  // kind and by name.
  return entries.GroupBy(e=>e.Kind+"|"+e.Location+"|"+e.ValueName).Select(g=>g.First())
   .OrderByDescending(e=>e.Shell).ThenBy(e=>e.Kind).ThenBy(e=>e.Name,StringComparer.CurrentCultureIgnoreCase).ToList();
 }
 /// <summary>
 /// Recursive walk of the task folders. When includeMicrosoft is false, tasks and subfolders under
 /// \Microsoft are skipped.
 /// </summary>
 static void ReadTasks(dynamic folder,List<Entry> entries,bool includeMicrosoft,Stopwatch watch,int depth,Action<string> warning)
 {
  // The limits are 20 levels of folders, 10000 entries in total and 30 seconds measured across the
  // whole walk, since the same Stopwatch is passed to every level.
  if(depth>20||entries.Count>10000||watch.Elapsed.TotalSeconds>30)throw new IOException("Достигнут предел чтения заданий; список частичный.");
  dynamic tasks=null;
  try{
   // The collections are one-based, which is why the loops run from 1 to Count.
   tasks=folder.GetTasks(1);
   for(int i=1;i<=tasks.Count;i++)
   {
    dynamic task=null,definition=null,actions=null,triggers=null;
    try{
     task=tasks.Item(i);string path=task.Path;
     if(!includeMicrosoft&&path.StartsWith(@"\Microsoft\",StringComparison.OrdinalIgnoreCase)){continue;}
     definition=task.Definition;actions=definition.Actions;triggers=definition.Triggers;
     List<string> commands=new List<string>();List<string> triggerNames=new List<string>();
     for(int j=1;j<=actions.Count;j++)
     {
      dynamic action=null;
      try{
       action=actions.Item(j);int type=action.Type;
       // Type 0 actions are shown as path plus arguments. Other action types get a placeholder,
       // which IsShell will not flag.
       commands.Add(type==0?Convert.ToString(action.Path)+" "+Convert.ToString(action.Arguments):"COM/другое действие (тип "+action.Type+")");
      }finally{Release(action);}
     }
     for(int j=1;j<=triggers.Count;j++)
     {
      dynamic trigger=null;
      try{
       trigger=triggers.Item(j);int type=trigger.Type;
       triggerNames.Add(type==8?"При загрузке Windows":type==9?"При входе":"Триггер " + trigger.Type);
      }finally{Release(trigger);}
     }
     string command=string.Join(" ; ",commands);
     // Microsoft tasks are Protected, so they are shown only when includeMicrosoft is true and can
     // never be removed. The snapshot hashes the whole task XML.
     entries.Add(new Entry{Name=task.Name,Command=command,Kind="Планировщик",Location=path,TaskPath=path,
      State=task.Enabled?"Включено":"Отключено",Trigger=string.Join("; ",triggerNames.Distinct()),Protected=path.StartsWith(@"\Microsoft\",StringComparison.OrdinalIgnoreCase),
      Shell=IsShell(command),Snapshot=Hash(Convert.ToString(task.Xml))});
    }
    catch(COMException e){warning?.Invoke("Задание недоступно: "+e.Message);}
    finally{Release(triggers);Release(actions);Release(definition);Release(task);}
   }
   dynamic subfolders=null;
   try{
    subfolders=folder.GetFolders(0);
    for(int i=1;i<=subfolders.Count;i++)
    {
     dynamic child=null;
     try{child=subfolders.Item(i);
      if(includeMicrosoft||!Convert.ToString(child.Path).StartsWith(@"\Microsoft",StringComparison.OrdinalIgnoreCase))
       ReadTasks(child,entries,includeMicrosoft,watch,depth+1,warning);
     }catch(COMException e){warning?.Invoke("Папка заданий недоступна: "+e.Message);}
     finally{Release(child);}
    }
   }finally{Release(subfolders);}
  }
  finally{Release(tasks);}
 }
 public static string Remove(Entry entry,bool disableTask)
 {
  // Protected covers Winlogon values, services and Microsoft tasks, so none of them reach the
  // backup step.
  if(entry.Protected)throw new IOException("Системные задания и Winlogon доступны только для просмотра.");
  // The UTC timestamp plus a GUID gives each call its own backup folder, even for two calls in the
  // same second.
  string backup=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),@"DriverBox\startup-backups",
   DateTime.UtcNow.ToString("yyyyMMddTHHmmss")+"-"+Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(backup);
  if(entry.Kind=="Реестр")
  {
   using(var baseKey=RegistryKey.OpenBaseKey(entry.Hive,entry.View))
   using(var key=baseKey.OpenSubKey(entry.RegistryPath,true))
   {
    if(key==null)throw new IOException("Запись уже отсутствует.");
    object value=key.GetValue(entry.ValueName,null,RegistryValueOptions.DoNotExpandEnvironmentNames);
    // A missing value or any change to its displayed text since the list was read aborts the call
    // before anything is written.
    if(value==null||Hash(Display(value))!=entry.Snapshot)throw new IOException("Запись изменилась; обновите список.");
    // Records the value kind with the raw value so that the value can be recreated with its
    // original type.
    var payload=new{Hive=entry.Hive.ToString(),View=entry.View.ToString(),Path=entry.RegistryPath,Name=entry.ValueName,Kind=key.GetValueKind(entry.ValueName).ToString(),Value=value};
    File.WriteAllText(Path.Combine(backup,"registry.json"),new JavaScriptSerializer().Serialize(payload),Encoding.UTF8);
    key.DeleteValue(entry.ValueName,true);
   }
  }
  else if(entry.File!=null)
  {
   if(FileHash(entry.File)!=entry.Snapshot)throw new IOException("Файл изменился; обновите список.");
   // Reparse points are refused after the hash check and before the copy.
   if((File.GetAttributes(entry.File)&FileAttributes.ReparsePoint)!=0)throw new IOException("Удаление ссылок файловой системы запрещено.");
   string copy=Path.Combine(backup,Path.GetFileName(entry.File));File.Copy(entry.File,copy,false);
   // Hashing the copy confirms the backup matches the checked bytes before the original is
   // deleted.
   if(FileHash(copy)!=entry.Snapshot)throw new IOException("Ошибка резервного копирования.");
   File.WriteAllText(Path.Combine(backup,"original-path.txt"),entry.File);File.Delete(entry.File);
  }
  else if(entry.TaskPath!=null)
  {
   dynamic service=null,folder=null,task=null;
   try{
    service=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));service.Connect();
    // For "\A\B" the slash is at index 2, so the folder is "\A" and the name is "B". For "\B" the
    // index is 0, so the root folder "\" is used.
    int slash=entry.TaskPath.LastIndexOf('\\');
    folder=service.GetFolder(slash<=0?"\\":entry.TaskPath.Substring(0,slash));
    task=folder.GetTask(entry.TaskPath.Substring(slash+1));
    string xml=task.Xml;
    if(Hash(xml)!=entry.Snapshot)throw new IOException("Задание изменилось; обновите список.");
    File.WriteAllText(Path.Combine(backup,"task.xml"),xml,Encoding.Unicode);
    File.WriteAllText(Path.Combine(backup,"task-path.txt"),entry.TaskPath);
    // The XML and path are saved first, so both disabling and deleting leave a backup.
    if(disableTask)task.Enabled=false;else folder.DeleteTask(entry.TaskPath.Substring(slash+1),0);
   }
   finally{Release(task);Release(folder);Release(service);}
  }
  else throw new IOException("Неподдерживаемый тип записи.");
  return "Резервная копия: "+backup;
 }
 /// <summary>
 /// Hive, View, RegistryPath and ValueName are set only for registry entries, File only for folder
 /// entries and TaskPath only for tasks; Remove chooses its branch by which of these is set.
 /// </summary>
 internal sealed class Entry
 {
  public string Name,Command,Location,Kind,State,Trigger,RegistryPath,ValueName,File,TaskPath,Snapshot;public RegistryHive Hive;public RegistryView View;
  public bool Protected,Shell;
 }
}
}
