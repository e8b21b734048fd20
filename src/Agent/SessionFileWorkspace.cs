/*
 * Runs file operations for a remote support session inside one approved local folder, plus the
 * client-side chat window. The viewer form turns a selected row into a job.
 * SessionFileWorkspace.Execute dispatches that job by its operation name, and every job path goes
 * through Resolve and then Check, which re-test cancellation, the permission callback, the agent
 * data directory and reparse points up the path. Uploads keep their state in fields across
 * separate jobs: upload-start, any number of upload-chunk, then upload-commit or upload-abort,
 * with only one upload active at a time. The chat window hides instead of closing until EndSession
 * is called.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Linq;
using System.ServiceProcess;
using System.Management;

static partial class SupportDesktop
{
 sealed partial class ViewerWindow:Form
 {
  /// <summary>
  /// Builds a job from the selected row and the current folder. Every operation except delete first
  /// asks for a destination, prefilled with the source path. Cancelling either dialog returns
  /// without sending a job; after a job, the listing is reloaded before the result message is
  /// shown.
  /// </summary>
  async Task FileOp(string operation)
  {
   if(!fileReady||fileList.SelectedRows.Count==0)throw new IOException("Select an item in the approved workspace.");DataGridViewRow selected=fileList.SelectedRows[0];
   // Column 1 holds the type text, and "Unavailable link" is exactly the type the workspace
   // listing assigns to reparse points.
   if((string)selected.Cells[1].Value=="Unavailable link")throw new IOException("Linked items cannot be managed remotely.");
   string source=Relative(remoteFolder.Text,(string)selected.Cells[0].Value),destination="";
   if(operation!="delete")using(Form dialog=new Form{Text="MireVio - "+operation,Width=540,Height=210,StartPosition=FormStartPosition.CenterParent,Font=Font})
   {
    Label label=new Label{Text="Destination path, including the new name (inside the approved folder)",Dock=DockStyle.Top,Height=48,Padding=new Padding(12)};
    TextBox box=new TextBox{Dock=DockStyle.Top,Text=source};Button ok=new Button{Text="Confirm "+operation,DialogResult=DialogResult.OK,Dock=DockStyle.Bottom};
    dialog.Controls.Add(box);dialog.Controls.Add(label);dialog.Controls.Add(ok);dialog.AcceptButton=ok;
    if(dialog.ShowDialog(this)!=DialogResult.OK)return;destination=box.Text;
   }
   // Button2 (Cancel) is the default, so pressing Enter does not confirm the operation.
   if(MessageBox.Show(this,(operation=="delete"?"Move to the recoverable .MireVio-Recycle folder?":operation+" this item?")+"\r\nSource: /"+source+(operation=="delete"?"":"\r\nDestination: /"+destination),"MireVio - File operation",MessageBoxButtons.OKCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.OK)return;
   var result=await FileJob(new{operation,path=source,destination});string m=Field(result,"message");await ListFiles();fileStatus.Text=m;
  }
 }
 internal sealed class SessionFileWorkspace:IDisposable
 {
  /// <summary>
  /// 25 MiB, the per-file cap for both uploads and files inside a copied, moved or recycled tree.
  /// </summary>
  private const long MaxFile=26214400L;
  /// <summary>
  /// Upload fields describe the single in-progress upload: the temporary partial file, its final
  /// destination, the declared size and the expected digest.
  /// </summary>
  internal readonly string Root;private string uploadId,uploadPath,uploadFinal,uploadHash;private long uploadSize;private FileStream upload;
  private readonly CancellationToken token;private readonly Func<bool> permission;
  internal SessionFileWorkspace(string root,CancellationToken token,Func<bool> permission=null)
  {
   // Trimming the trailing separator makes the Root-plus-separator prefix tests work; for example,
   // "C:\Work\" becomes "C:\Work".
   Root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
   // A drive root such as "C:\" trims to "C:" (length 2), so the length test rejects it; a leading
   // double backslash rejects UNC shares.
   if(!Directory.Exists(Root)||Root.Length<4||Root.StartsWith(@"\\"))throw new IOException("Choose a local folder, rather than a drive root or network share.");
   this.token=token;this.permission=permission;Check(Root);
  }
  /// <summary>
  /// Runs at the start of every job, inside every Check, and after each 64 KiB buffer of a file
  /// copy, so revoking approval stops work promptly.
  /// </summary>
  void CheckPermission()
  {
   token.ThrowIfCancellationRequested();
   if(permission!=null&&!permission())throw new IOException("The local file approval has been revoked or changed.");
  }
  /// <summary>
  /// Only '/' separators are accepted. "docs/a.txt" resolves to Root\docs\a.txt, "a/../b" fails the
  /// segment rule, and "nul.txt" fails the reserved-name pattern. With allowRoot, an empty path
  /// resolves to Root itself.
  /// </summary>
  internal string Resolve(string relative,bool allowRoot=false)
  {
   if(relative==null||relative.Length>1024||relative.IndexOfAny(new[]{'\\',':','\0','<','>','"','|','?','*'})>=0||Path.IsPathRooted(relative))throw new IOException("Use a relative path inside the approved folder.");
   // Windows trims trailing dots and spaces from names, so such segments could alias another
   // entry; the recycle folder is unreachable by any job path.
   foreach(string part in relative.Split('/'))if(part=="."||part==".."||part.Equals(".MireVio-Recycle",StringComparison.OrdinalIgnoreCase)||part.EndsWith(".")||part.EndsWith(" ")||Regex.IsMatch(part,@"^((con|prn|aux|nul)|(com|lpt)[1-9])(\.|$)",RegexOptions.IgnoreCase))throw new IOException("This path is not supported.");
   string candidate=Path.GetFullPath(Path.Combine(Root,relative.Replace('/',Path.DirectorySeparatorChar)));
   // Comparing against Root plus a separator keeps a sibling such as "C:\Work2" from passing as
   // inside "C:\Work".
   if(!candidate.StartsWith(Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&!(allowRoot&&string.Equals(candidate,Root,StringComparison.OrdinalIgnoreCase)))throw new IOException("The path must stay inside the approved folder.");
   Check(candidate);return candidate;
  }
  /// <summary>
  /// Walks from the path up through every existing ancestor, including those above Root, and fails
  /// on the first one marked as a reparse point. The loop stops once GetDirectoryName returns null
  /// at the volume root.
  /// </summary>
  void Check(string path)
  {
   CheckPermission();
   string data=FileAccessPolicy.Canonical(DataDirectory).TrimEnd(Path.DirectorySeparatorChar);
   string canonical=FileAccessPolicy.Canonical(path);
   if(string.Equals(canonical,data,StringComparison.OrdinalIgnoreCase)||canonical.StartsWith(data+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
    throw new IOException("Agent identity, configuration and approval files are excluded from file management.");
   for(string item=path;!string.IsNullOrEmpty(item);item=Path.GetDirectoryName(item))
    if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new IOException("Links, junctions and cloud placeholders are not supported in the file workspace.");
  }
  /// <summary>
  /// Expects alternating key and value arguments; for example, ("message","Done") yields one entry.
  /// </summary>
  static Dictionary<string,object> Result(params object[] values){var result=new Dictionary<string,object>();for(int i=0;i<values.Length;i+=2)result[(string)values[i]]=values[i+1];return result;}
  internal Dictionary<string,object> Execute(Dictionary<string,object> job)
  {
   // Abort is handled before anything else, so it succeeds even when no upload is active.
   CheckPermission();string operation=Field(job,"operation");if(operation=="upload-abort"){Abort();return Result("message","Upload cancelled");}
   if(operation=="upload-start")
   {
    if(upload!=null)throw new IOException("Finish or cancel the current upload first.");
    string id=Field(job,"uploadId");Guid guid;if(!Guid.TryParseExact(id,"D",out guid))throw new IOException("Invalid upload ID.");long size=Number(job,"size");string hash=Field(job,"sha256");
    // The digest must be lowercase hex to match the lowercase string computed at commit.
    if(size<0||size>MaxFile||!Regex.IsMatch(hash,"^[a-f0-9]{64}$"))throw new IOException("Invalid file size or digest.");
    string final=Resolve(Field(job,"path"));if(File.Exists(final)||Directory.Exists(final))throw new IOException("Destination exists. Choose another name; uploads never overwrite files.");
    if(!Directory.Exists(Path.GetDirectoryName(final)))throw new IOException("Destination folder does not exist.");
    // The partial file is created in the destination folder so the final File.Move is a rename on
    // the same volume. CreateNew refuses an existing name, and FileShare.None keeps other handles
    // off the file while it is written.
    uploadPath=Path.Combine(Path.GetDirectoryName(final),".MireVio-"+Guid.NewGuid().ToString("N")+".partial");upload=new FileStream(uploadPath,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None);uploadId=id;uploadFinal=final;uploadHash=hash;uploadSize=size;return Result("message","Upload started");
   }
   if(operation=="upload-chunk"||operation=="upload-commit")
   {
    if(upload==null||Field(job,"uploadId")!=uploadId)throw new IOException("The upload is not active.");
    if(operation=="upload-chunk")
    {
     // Chunks must arrive in order: each offset must equal the bytes written so far, and each
     // chunk is at most 32768 decoded bytes. For a 70000-byte file, chunks start at offsets 0,
     // 32768 and 65536, and the last one is 4464 bytes.
     byte[] bytes=Convert.FromBase64String(Field(job,"data"));if(bytes.Length>32768||Number(job,"offset")!=upload.Length||upload.Length+bytes.Length>uploadSize)throw new IOException("Invalid upload chunk or offset.");
     upload.Write(bytes,0,bytes.Length);return Result("received",upload.Length);
    }
    // Any failure during commit discards the partial file and clears the upload before rethrowing.
    try
    {
     if(upload.Length!=uploadSize)throw new IOException("Upload is incomplete.");upload.Position=0;
     using(SHA256 hasher=SHA256.Create()){string digest=BitConverter.ToString(hasher.ComputeHash(upload)).Replace("-","").ToLowerInvariant();if(digest!=uploadHash)throw new IOException("File verification failed.");}
     // The target is re-checked just before the rename in case approval changed or a link appeared
     // during the upload. The stream is disposed first because its FileShare.None handle would
     // block the move. Clearing uploadPath keeps a later Abort from deleting anything.
     Check(uploadFinal);token.ThrowIfCancellationRequested();upload.Dispose();upload=null;File.Move(uploadPath,uploadFinal);uploadPath=null;uploadId=null;return Result("message","Upload verified and saved");
    }catch{Abort();throw;}
   }
   // Only a listing may target Root itself.
   string path=Resolve(Field(job,"path"),operation=="list");
   if(operation=="list")
   {
    if(!Directory.Exists(path))throw new IOException("The selected folder does not exist.");
    // Reads at most 301 entries. A 301st entry raises the error only after 300 rows exist, so a
    // folder of 300 entries plus the recycle folder still lists. The size estimate adds each
    // name's UTF-8 length plus 128; for example, 300 names of 72 bytes total exactly 60000 and
    // pass.
    List<object> rows=new List<object>();int bytes=0;foreach(string item in Directory.EnumerateFileSystemEntries(path).Take(301))
    {
     token.ThrowIfCancellationRequested();
     if(rows.Count==300)throw new IOException("This folder has more than 300 entries. Select a smaller workspace.");
     if(Path.GetFileName(item).Equals(".MireVio-Recycle",StringComparison.OrdinalIgnoreCase))continue;
     bytes+=Encoding.UTF8.GetByteCount(Path.GetFileName(item))+128;
     if(bytes>60000)throw new IOException("Folder listing is too large. Choose a smaller workspace.");
     FileAttributes attributes=File.GetAttributes(item);bool link=(attributes&FileAttributes.ReparsePoint)!=0,directory=(attributes&FileAttributes.Directory)!=0;
     // Links are reported with size 0 and a type that the viewer refuses to act on.
     rows.Add(new{name=Path.GetFileName(item),type=link?"Unavailable link":(directory?"Folder":"File"),size=directory||link?0L:new FileInfo(item).Length});
    }
    return Result("entries",rows,"folder",Path.GetFileName(Root));
   }
   // CreateDirectory also succeeds when the folder already exists, so an existing folder still
   // reports "Folder ready".
   if(operation=="mkdir"){if(File.Exists(path))throw new IOException("A file already uses that name.");Directory.CreateDirectory(path);return Result("message","Folder ready");}
   if(operation=="delete"){if(upload!=null)throw new IOException("Finish the upload before recycling files.");ValidateTree(path);Recycle(path);return Result("message","Moved to .MireVio-Recycle inside the approved folder. The client can restore it in File Explorer.");}
   if(operation=="copy"||operation=="move")
   {
    if(upload!=null)throw new IOException("Finish the upload before moving or copying files.");
    string destination=Resolve(Field(job,"destination"));
    if(File.Exists(destination)||Directory.Exists(destination))throw new IOException("Destination exists. Choose another name.");
    // Rejects nesting in either direction; for example, copying Root\a to Root\a\b would recurse
    // into its own output.
    if(destination.StartsWith(path+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||path.StartsWith(destination+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Source and destination folders must not overlap.");
    ValidateTree(path);Check(destination);if(!Directory.Exists(Path.GetDirectoryName(destination)))throw new IOException("Destination parent folder does not exist.");
    if(operation=="move"){if(Directory.Exists(path))Directory.Move(path,destination);else File.Move(path,destination);}else CopyTree(path,destination);return Result("message",operation=="move"?"Moved":"Copied");
   }
   throw new IOException("Unsupported file operation.");
  }
  /// <summary>
  /// Depth-first walk with an explicit stack that runs Check on every entry, so a link anywhere in
  /// the tree fails the operation. Popped plus pending entries are capped at 1000, and file sizes
  /// total at most 100 MiB.
  /// </summary>
  void ValidateTree(string source)
  {
   Stack<string> work=new Stack<string>();work.Push(source);int count=0;long bytes=0;
   while(work.Count>0){string item=work.Pop();Check(item);if(++count>1000)throw new IOException("Folder operation limit is 1000 entries.");
    if(Directory.Exists(item)){foreach(string next in Directory.EnumerateFileSystemEntries(item)){if(work.Count+count>1000)throw new IOException("Folder is too large.");work.Push(next);}}
    else{FileInfo info=new FileInfo(item);if(info.Length>MaxFile||(bytes+=info.Length)>104857600)throw new IOException("Folder operation limit is 100 MiB, with 25 MiB per file.");}
   }
  }
  /// <summary>
  /// Recurses through folders. Each file is written to a partial file beside its target and renamed
  /// only after the final checks.
  /// </summary>
  void CopyTree(string source,string target)
  {
   Check(source);Check(target);
   if(!Directory.Exists(source))
   {
    string partial=Path.Combine(Path.GetDirectoryName(target),".MireVio-"+Guid.NewGuid().ToString("N")+".partial");
    // After a successful move the partial file no longer exists, so the finally block deletes only
    // leftovers from a failed or cancelled copy.
    try{using(FileStream read=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read)){using(FileStream write=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] buffer=new byte[65536];int count;while((count=read.Read(buffer,0,buffer.Length))>0){CheckPermission();write.Write(buffer,0,count);}}}Check(target);token.ThrowIfCancellationRequested();File.Move(partial,target);}finally{if(File.Exists(partial))File.Delete(partial);}return;
   }
   Directory.CreateDirectory(target);foreach(string item in Directory.EnumerateFileSystemEntries(source))CopyTree(item,Path.Combine(target,Path.GetFileName(item)));
  }
  void Recycle(string path)
  {
   string recycle=Path.Combine(Root,".MireVio-Recycle");Check(recycle);Directory.CreateDirectory(recycle);
   // The UTC timestamp and random GUID prefix keep repeated deletes of the same name from
   // colliding.
   string target=Path.Combine(recycle,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+"-"+Path.GetFileName(path));
   Check(path);token.ThrowIfCancellationRequested();if(Directory.Exists(path))Directory.Move(path,target);else File.Move(path,target);
  }
  /// <summary>
  /// Safe to call with no upload; a failed delete of the partial file is ignored, and the ID is
  /// cleared either way.
  /// </summary>
  void Abort(){if(upload!=null){upload.Dispose();upload=null;}if(uploadPath!=null){try{File.Delete(uploadPath);}catch{}}uploadPath=uploadId=null;}
  public void Dispose(){Abort();}
 }
 internal sealed partial class ClientChatWindow:Form
 {
  readonly RichTextBox transcript=new RichTextBox{Dock=DockStyle.Fill,ReadOnly=true,DetectUrls=false,BackColor=Color.White};
  readonly TextBox entry=new TextBox{Dock=DockStyle.Fill,MaxLength=2000};
  readonly Button send=new Button{Text="Send",Dock=DockStyle.Right,Width=95};
  readonly Label state=new Label{Text="Connected - messages are session-only",Dock=DockStyle.Bottom,Height=44,Padding=new Padding(10)};
  /// <summary>
  /// ending separates a close requested by EndSession from a user close, which only hides the
  /// window.
  /// </summary>
  readonly Func<string,Task> sendMessage;bool ending;
  [DllImport("user32.dll")]static extern bool FlashWindow(IntPtr window,bool invert);
  internal ClientChatWindow(string technician,Func<string,Task> sender)
  {
   sendMessage=sender;Text="MireVio - Chat with "+technician;Icon=BrandIcon;Width=600;Height=500;MinimumSize=new Size(460,360);StartPosition=FormStartPosition.CenterScreen;
   AutoScaleMode=AutoScaleMode.Dpi;Font=new Font("Segoe UI",10F);BackColor=SupportTheme.Canvas;ForeColor=SupportTheme.Ink;
   Panel bottom=new Panel{Dock=DockStyle.Bottom,Height=58,Padding=new Padding(8)};bottom.Controls.Add(entry);bottom.Controls.Add(send);
   Controls.Add(transcript);Controls.Add(bottom);Controls.Add(state);Controls.Add(SupportTheme.Header("Chat with "+technician));SupportTheme.Apply(this);
   // Enter sends instead of inserting a newline.
   send.Click+=async(s,e)=>await Send();entry.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;send.PerformClick();}};
   FormClosing+=(s,e)=>{if(!ending&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}};
  }
  async Task Send()
  {
   // The button stays disabled while sending to prevent duplicate sends.
   if(string.IsNullOrWhiteSpace(entry.Text))return;string text=entry.Text;send.Enabled=false;
   // The entry is cleared only if it is unchanged, so text typed during the await is kept.
   try{await sendMessage(text);if(entry.Text==text)entry.Clear();Connection(true);}
   catch(Exception e){state.Text="Message not sent. "+e.Message;}finally{if(!send.IsDisposed)send.Enabled=true;}
  }
  internal void Append(string name,string text,bool technician)
  {
   transcript.AppendText(name+": "+text+Environment.NewLine);transcript.SelectionStart=transcript.TextLength;transcript.ScrollToCaret();
   // Technician messages restore a hidden or minimized window and flash it so the client notices
   // them.
   if(technician){if(!Visible)Show();if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;FlashWindow(Handle,true);}
  }
  internal void OpenChat(){if(!Visible)Show();if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();}
  internal void Connection(bool connected){state.Text=connected?"Connected - messages are session-only":"Chat is reconnecting. Screen sharing may remain available.";}
  /// <summary>
  /// Setting ending first lets the FormClosing handler allow a real close.
  /// </summary>
  internal void EndSession(){ending=true;Close();}
 }
}
