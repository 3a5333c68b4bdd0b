/* Basis-Klasse für die Kommunikation mit DuinoExplorer-kompatiblen Webservern
 * */

using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace DuinoClient
{
    /// <summary>
    /// HttpClient
    /// </summary>
    public class HttpClient : WebClient
    {
        /// <summary>
        /// One frame of the depth-first folder walks kept on ParamStack. Source is the folder being
        /// read (a remote URL or a local path), Destination is where its entries go, and Index is
        /// the next entry to handle. Download and delete fill Content from a server listing. Upload
        /// fills UpContent from local entries, so each walk reads only the list its constructor
        /// set.
        /// </summary>
        private class RemoteArgs
        {
            public string Source;
            public string Destination;
            public List<FileSystemItem> Content;
            public List<FileSystemInfo> UpContent;
            public int Index;

            public RemoteArgs(string src, string dest, List<FileSystemItem> cont)
            {
                Source = src;
                Destination = dest;
                Content = cont;
                Index = 0;
            }

            public RemoteArgs(string src, string dest, FileSystemInfo[] cont)
            {
                Source = src;
                Destination = dest;
                Index = 0;
                UpContent = new List<FileSystemInfo>(cont);
            }
        }
        
    	/// <summary>
    	/// Callbacks for the caller. Result receives the parsed listing, the new or created name,
    	/// or the input collection once a batch ends. Exceptions receives failures, including those
    	/// raised in async completions. StepPerformed fires once per completion handled in a
    	/// download or upload batch.
    	/// </summary>
    	public Action<object> Result;
    	public Action<Exception> Exceptions;
    	public Action StepPerformed;
    	
    	/// <summary>
    	/// Continuation that every completion override runs with the request's result. Each public
    	/// operation installs its own, so only one operation can be in flight at a time. The batch
    	/// operations clear it when they finish or fail.
    	/// </summary>
    	private Action<object> _continue;
    	/// <summary>
    	/// Position of the running batch in the caller's top-level collection.
    	/// </summary>
    	private int _index;
    	/// <summary>
    	/// Stack of RemoteArgs frames; the last element is the folder currently being walked.
    	/// </summary>
    	private List<RemoteArgs> ParamStack = new List<RemoteArgs>();
    	/// <summary>
    	/// Set before each DELETE in a delete batch, so that its response is not taken for a
    	/// directory listing when the completion arrives.
    	/// </summary>
    	private bool _skipResult = false;
    	
        public HttpClient() : base()
        {
            // UTF-8 decodes listing pages and encodes string bodies such as the MOVE target name.
            Encoding = Encoding.UTF8;
        }
        
        public void DirList(string uri)
        {
            try
            {
            	// Runs when the listing download completes: it parses the HTML into items and
            	// hands the list to Result.
            	_continue = delegate(object obj) {
            		_continue = null;
	                List<FileSystemItem> content = ToDirInfo(obj as string);
	                if(Result != null)
	                	Result(content);
            	};
                DownloadStringAsync(new Uri(uri));
            }
            catch(Exception e) { if(Exceptions != null) Exceptions(e); }
        }

        public void CreateFolder(string name)
        {
        	// Builds the URL of a placeholder inside the new folder, adding the slash only if it
        	// is missing: "x/a" and "x/a/" both give "x/a/newFold.tmp".
        	string tmpName = name + (name.Last() != '/' ? "/" : null) + "newFold.tmp";
        	// Runs after the empty PUT completes. The placeholder is deleted with a blocking call,
        	// and Result gets the folder name only if that DELETE succeeds.
        	_continue = delegate(object obj) {
        		_continue = null;
        		try {
        			UploadString(tmpName, "DELETE", "");
        		} catch(Exception e) {
        			if(Exceptions != null)
        				Exceptions(e);
        			return;
        		}
        		if(Result != null)
        			Result(name);
        	};
        	
        	try {
            	UploadDataAsync(new Uri(tmpName), "PUT", new byte[0]);
        	} catch(Exception e) {
        		if(Exceptions != null)
        			Exceptions(e);
        	}
        }

        public void RenameItem(string fullName, string newName)
        {
        	try 
        	{
        		_continue = delegate(object obj) {
        			_continue = null;
        			if(Result != null)
        				Result(newName);
        		};
		        // The new name travels as the body of a MOVE request to the item's URL. Result
		        // gets newName once the server answers without error.
		        UploadStringAsync(new Uri(fullName), "MOVE", newName);
		    }
		    catch(Exception e) 
		    { 
		    	if(Exceptions != null) 
		    		Exceptions(e); 
		    }
        }
        
        /// <summary>
        /// Each of the four completion overrides raises the base event first. It then passes the
        /// result (a string or a byte array) to the installed continuation only when CheckArgs
        /// finds no error and no cancellation.
        /// </summary>
        protected override void OnDownloadStringCompleted(DownloadStringCompletedEventArgs e)
        {
        	base.OnDownloadStringCompleted(e);
        	if(CheckArgs(e))
        		AsyncCompleted(e.Result);
        }

        protected override void OnDownloadDataCompleted(DownloadDataCompletedEventArgs e)
        {
        	base.OnDownloadDataCompleted(e);
            if(CheckArgs(e))
        		AsyncCompleted(e.Result);
        }
        
        protected override void OnUploadStringCompleted(UploadStringCompletedEventArgs e)
        {
        	base.OnUploadStringCompleted(e);
        	if(CheckArgs(e))
        		AsyncCompleted(e.Result);
        }
        
        protected override void OnUploadDataCompleted(UploadDataCompletedEventArgs e)
        {
        	base.OnUploadDataCompleted(e);
        	if(CheckArgs(e))
        		AsyncCompleted(e.Result);
        }

        /// <summary>
        /// On error or cancellation it drops any folder walk in progress. If the request carried a
        /// string as user state (uploads pass their target URL), it stores that under "Path" in the
        /// exception's Data before reporting.
        /// </summary>
        private bool CheckArgs(AsyncCompletedEventArgs e)
        {
            if(e.Error != null || e.Cancelled)
            {
                ParamStack.Clear();
                if(Exceptions != null)
                {
                    if(e.UserState as string != null) {
                        e.Error.Data.Add("Path", e.UserState);
                    }
                    Exceptions(e.Error);
                }
                return false;
            }
            else return true;
        }

        private void AsyncCompleted(object res)
        {
        	if(_continue != null) {
        		_continue(res);
        	}            
        }
        
        /// <summary>
        /// Parses an HTML directory page. For each "&lt;a href", the text between the previous
        /// '&gt;' and the anchor is the entry's info, and the anchor's own text is the name. For a
        /// file whose info is "... 512", date is the text before the last space and size is "512
        /// B". Info containing "dir" marks a folder, whose size stays null. Entries with empty info
        /// or name, or info without a space, are skipped.
        /// </summary>
        protected virtual List<FileSystemItem> ToDirInfo(string cont)
        {
            int e = cont.IndexOf("<a href"), t;
            List<FileSystemItem> items = new List<FileSystemItem>();
            
            // The loop ends when no anchor remains (-1), and an anchor at position 0 is never
            // parsed. After a matched entry, e points at the '<' after the name, so the next
            // search starts past it.
            for( ; e>0; e=cont.IndexOf("<a href", e+4))
            {
            	t = cont.LastIndexOf('>', e)+1;
            	string type = e > t ? cont.Substring(t, e-t).Trim() : null;
            	if(!string.IsNullOrEmpty(type))
            	{
	            	t = cont.IndexOf('>', e+7)+1;
	            	e = cont.IndexOf('<', t);
	            	
	            	string name = e > t ? cont.Substring(t, e-t) : null;
	            	if(!string.IsNullOrEmpty(name))
	            	{
	            		// Names in the page are percent-escaped; for example "my%20file" becomes
	            		// "my file".
	            		name = Uri.UnescapeDataString(name);
	            		
	            		bool isDir = type.Contains("dir");
	            		int u = type.LastIndexOf(' ');
	            		
	            		if(u > 0)
	            		{
	            			string date = type.Substring(0, u);
	            			string size =  isDir ? null : (type.Substring(u+1) + " B");
		            		
		            		FileSystemItem item = isDir
		            							? FileSystemItem.Directory(name, date)
		            							: FileSystemItem.File(name, date, size);
		            				
		            		items.Add(item);
	            		}
	            	}
            	}
            }

            return items;
        }
        
        /// <summary>
        /// A trailing '/' or '\' marks a directory path. Last() throws on an empty string.
        /// </summary>
        private bool IsDir(string path)
        {
            return path.Last() == '/' || path.Last() == '\\';
        }
        
        /// <summary>
        /// Returns the last path segment, ignoring trailing separators: "x/a/b/" gives "b". A path
        /// with no separator comes back whole, because LastIndexOfAny yields -1.
        /// </summary>
        private string NameFromPath(string path)
        {
            if(string.IsNullOrEmpty(path))
                return "";
            
            char last = path.Last();
            if(last == '/' || last == '\\')
                path = path.TrimEnd(last);
                
            return path.Substring(path.LastIndexOfAny(new char[] { '/', '\\' })+1);
        }
        
        /// <summary>
        /// Accepts only names that are non-empty, not "." or "..", and free of characters the local
        /// platform rejects in file names. Batch downloads and uploads check names with it before
        /// building local paths.
        /// </summary>
        private static bool IsPlainName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
        
        /// <summary>
        /// Starts a recursive download of remote files and folders into toDir. Only the first
        /// request is sent here; each completion calls _downloadItems, which sends the next one, so
        /// requests run strictly one after another. Folder URLs must end in '/' so they are fetched
        /// as listings instead of bytes.
        /// </summary>
        public void DownloadItems(StringCollection files, string toDir)
        {
            if(files.Count == 0)
                return;
            
            _index = 0;
            if(toDir.Last() != Path.DirectorySeparatorChar)
                toDir += Path.DirectorySeparatorChar;
        
            _continue = delegate(object obj) {
                _downloadItems(files, toDir, obj);
            };
                
            string path = files[0];
            try
            {
                if(IsDir(path))
                    DownloadStringAsync(new Uri(path));
                else
                    DownloadDataAsync(new Uri(path));
            }
            catch(Exception e)
            {
                _continue = null;
            	if(Exceptions != null) Exceptions(e);
            }
        }

/// <summary>
/// Handles one completion of a download batch. An active folder walk on ParamStack gets the result
/// first. Otherwise the result belongs to files[_index]: a listing creates the local folder and
/// starts a walk of it, and bytes are written to the file. Then the next top-level item is
/// requested, or Result gets the collection.
/// </summary>
private void _downloadItems(StringCollection files, string toDir, object res)
{
    if(_downloadFolder(res)) 
        return;
    
    if(StepPerformed != null)
    	StepPerformed();
    
    string orig = files[_index];
    string dest = toDir + NameFromPath(orig);
    try
    {
        if(!IsPlainName(NameFromPath(orig)))
            throw new IOException("Invalid file name: " + NameFromPath(orig));
        
        if(IsDir(orig))
        {
            if(res is string)
            {
                List<FileSystemItem> dirInfo = ToDirInfo(res as string);
                ParamStack.Add(new RemoteArgs(orig, dest + Path.DirectorySeparatorChar, dirInfo));
            
                if(!Directory.Exists(dest))
                    Directory.CreateDirectory(dest);
                    
                if(_downloadFolder(null)) 
                    return;
            }
        }
        else if(res is byte[])
        {
            File.WriteAllBytes(dest, res as byte[]);
        }
        
        // Reached only when nothing is pending for the current item, so the top-level index moves
        // on here.
        if((++_index) < files.Count)
        {
            orig = files[_index];
            if(IsDir(orig))
                DownloadStringAsync(new Uri(orig));
            else
                DownloadDataAsync(new Uri(orig));
        }
        else
        {
        	_continue = null;
            if(Result != null)
                Result(files);
        }
    }
    catch(Exception e)
    {
    	_continue = null;
        if(Exceptions != null)
            Exceptions(e);
    }
}

/// <summary>
/// Processes the result for the current entry of the innermost folder. A listing pushes a frame for
/// the subfolder and creates it locally, and bytes are written to a file. The walk then goes on
/// with null until it has to send a request, popping finished frames so their parent resumes.
/// Returns true while a request from the walk is pending or it has failed, and false once the stack
/// is empty.
/// </summary>
private bool _downloadFolder(object res)
{
    if(ParamStack.Count == 0)
        return false;
            
    var args = ParamStack.Last();
        
    if(args.Index >= args.Content.Count)
    {
        ParamStack.Remove(args);
        return _downloadFolder(res);
    }
    
    var arg = args.Content[args.Index];
    
    // A single unusable entry name aborts the whole batch and reports an IOException.
    if(!IsPlainName(arg.Name))
    {
        ParamStack.Clear();
        _continue = null;
        if(Exceptions != null)
            Exceptions(new IOException("Invalid file name: " + arg.Name));
        return true;
    }
    
    if(arg.IsDir && res is string)
    {
        List<FileSystemItem> dirInfo = ToDirInfo(res as string);
        // Child frame: source "s/" with entry "sub" gives "s/sub/", and the local destination gets
        // the platform separator appended.
        RemoteArgs newArg = new RemoteArgs(args.Source + arg.Name + '/', args.Destination + arg.Name + Path.DirectorySeparatorChar, dirInfo);
            
        if(!Directory.Exists(newArg.Destination))
            Directory.CreateDirectory(newArg.Destination);
        
        args.Index++;
        ParamStack.Add(newArg);
        
        return _downloadFolder(null);
    }
    else if(res is byte[])
    {
        File.WriteAllBytes(args.Destination + arg.Name, res as byte[]);
        args.Index++;
        
        return _downloadFolder(null);
    }
    else
    {
        if(arg.IsDir)
            DownloadStringAsync(new Uri(args.Source + arg.Name));
        else
            DownloadDataAsync(new Uri(args.Source + arg.Name));
    }
    
    return true;
}
        
        /// <summary>
        /// Uploads local files and folders into the remote folder uri, appending a '/' if missing.
        /// Unlike downloads, the first step runs at once with null, and later steps run from each
        /// completion.
        /// </summary>
        public void UploadItems(StringCollection files, string uri)
        {        
            if(files.Count == 0) 
                return;
            
            if(uri.Last() != '/')
                uri += '/';
                
            _index = 0;
            _continue = delegate(object obj) {
                _uploadItems(files, uri, obj);
            };
            
            _uploadItems(files, uri, null);
        }
        
        /// <summary>
        /// Gives an active folder walk the completion first. Otherwise it sends the next top-level
        /// item: a file as a PUT whose user state is the target URL, or a folder by pushing a frame
        /// of its local entries. The return after the try leaves the loop once a request is
        /// pending; the loop repeats only when a folder walk had nothing to send.
        /// </summary>
        private void _uploadItems(StringCollection files, string uri, object res)
        {
            if(_uploadFolder(res))
                return;
            
            if(StepPerformed != null)
            	StepPerformed();
            
            while(_index < files.Count)
            {
                try
                {
                    string item = files[_index++];
                    string dest = uri + NameFromPath(item);

                    if(Directory.Exists(item))
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(item);
                        RemoteArgs args = new RemoteArgs(item, dest + '/', dirInfo.GetFileSystemInfos());
                        ParamStack.Add(args);
                        
                        if(!_uploadFolder(null))
                            continue;
                    }
                    else
                    {
                        byte[] content = File.ReadAllBytes(item);
                        UploadDataAsync(new Uri(dest), "PUT", content, dest);
                    }
                }
                catch(Exception e)
                {
                	_continue = null;
                    if(Exceptions != null) 
                        Exceptions(e);
                }
                return;
            }
            
            // Reached once every top-level item has been sent and no walk is running, which ends
            // the batch.
            if(_index >= files.Count)
            {
            	_continue = null;
                if(Result != null)
                    Result(files);
            }
        }
        
        /// <summary>
        /// Sends the next entry of the innermost local folder. Index advances before the send, so
        /// the next completion moves past that entry. A subfolder pushes a frame and recurses, and
        /// finished frames are popped.
        /// </summary>
        private bool _uploadFolder(object res)
        {
            if(ParamStack.Count == 0)
                return false;
            
            var args = ParamStack.Last();
            if(args.Index >= args.UpContent.Count)
            {
                // An empty local folder is visited twice. With null (just pushed), an empty
                // TMPFILE.TXT is PUT into it. On the next completion the frame is popped and the
                // placeholder is deleted.
                if(args.UpContent.Count == 0)
                {
                    if(res == null)
                    {
                        UploadDataAsync(new Uri(args.Destination + "/TMPFILE.TXT"), "PUT", new byte[0], args.Destination);
                    }
                    else
                    {
                        ParamStack.Remove(args);
                        UploadStringAsync(new Uri(args.Destination + "/TMPFILE.TXT"), "DELETE", "");
                    }
                    return true;
                }
                else
                {
                    ParamStack.Remove(args);
                    return _uploadFolder(res);
                }
            }
            
            try
            {
                var arg = args.UpContent[args.Index++];
                string dest = args.Destination + arg.Name;

                if(arg is DirectoryInfo)
                {
                    RemoteArgs newArg = new RemoteArgs(arg.FullName, dest + '/', (arg as DirectoryInfo).GetFileSystemInfos());
                    ParamStack.Add(newArg);
                    return _uploadFolder(null);
                }
                else
                {
                    byte[] content = File.ReadAllBytes(arg.FullName);
                    UploadDataAsync(new Uri(dest), "PUT", content, dest);
                }
            }
            catch(Exception e)
            {
                ParamStack.Clear();
            	_continue = null;
                if(Exceptions != null) 
                    Exceptions(e);
            }
            
            return true;
        }
        
        /// <summary>
        /// Deletes remote files and folders in order. Folders are listed first and emptied
        /// depth-first, and each folder is deleted after all of its entries.
        /// </summary>
        public void DeleteItems(StringCollection files)
        {
            if(files.Count == 0)
                return;
            
            _index = 0;
            _continue = delegate(object obj) {
                _deleteItems(files, obj);
            };
            
            _deleteItems(files, null);
        }
        
        /// <summary>
        /// Runs first with null and then on each completion. For a folder item, null means its
        /// listing has not been fetched yet, so it is requested; a non-null result is that listing.
        /// </summary>
        private void _deleteItems(StringCollection files, object res)
        {
        	if(_skipResult)
        	{
        		_skipResult = false;
        		res = null;
        	}
        
            if(_deleteFolder(res))
                return;
            
            if(_index < files.Count)
            {
                try
                {
                    string item = files[_index];
                    if(IsDir(item))
                    {
                        if(res != null)
                        {
                            _index++;
                            List<FileSystemItem> dirInfo = ToDirInfo(res as string);
                            RemoteArgs args = new RemoteArgs(item, null, dirInfo);
                            ParamStack.Add(args);

                            if(_deleteFolder(null))
                                return;
                        }
                        else
                            DownloadStringAsync(new Uri(item));
                    }
                    else
                    {
                        // Files advance the index at once, and _skipResult makes the DELETE
                        // response be ignored.
                        _index++;
                        _skipResult = true;
                        UploadStringAsync(new Uri(item), "DELETE", "");
                    }
                }
                catch(Exception e)
                {
                	_continue = null;
                    if(Exceptions != null) 
                        Exceptions(e);
                }
            }
            else
            {
            	_continue = null;
                if(Result != null)
                    Result(files);
            }
        }
        
        /// <summary>
        /// Deletes the entries of the innermost listed folder, one per request. A subfolder is
        /// listed on its first visit and pushed on the next. A finished frame is popped, and its
        /// folder URL (ending in '/') is deleted last. Returns false only when no walk is active.
        /// </summary>
        private bool _deleteFolder(object res)
        {
            if(ParamStack.Count == 0)
                return false;
            
            var args = ParamStack.Last();
            if(args.Index >= args.Content.Count)
            {
                ParamStack.Remove(args);
                _skipResult = true;
                UploadStringAsync(new Uri(args.Source), "DELETE", "");
                return true;
            }
            
            try
            {
                var arg = args.Content[args.Index];
                if(arg.IsDir)
                {
                    if(res != null)
                    {
                        args.Index++;
                        
                        List<FileSystemItem> dirInfo = ToDirInfo(res as string);
                        RemoteArgs newArg = new RemoteArgs(args.Source + arg.Name + '/', null, dirInfo);
                        ParamStack.Add(newArg);
                        
                        return _deleteFolder(null);
                    }
                    else
                    {
                        DownloadStringAsync(new Uri(args.Source + arg.Name));
                    }
                }
                else
                {
                    args.Index++;
                    
                    _skipResult = true;
                    UploadStringAsync(new Uri(args.Source + arg.Name), "DELETE", "");
                }
            }
            catch(Exception e)
            {
            	_continue = null;
                if(Exceptions != null) 
                    Exceptions(e);
            }
            
            return true;
        }
    }
}
