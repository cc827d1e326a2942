/*
 * Writes installer files by staging the bytes in a uniquely named temp file beside the target and
 * then swapping that file into place, after rejecting any path with an existing reparse point
 * along it. Extract and WriteText both feed their content through Replace, and Resource supplies
 * the embedded assembly streams that Extract and the artwork read.
 */
using System;
using System.IO;
using System.Reflection;

static class InstallFiles {
    internal static void CheckPath(string path){
        // Walks from the full path up to the root, where GetDirectoryName returns null and ends
        // the loop.
        for(string walk=Path.GetFullPath(path);walk!=null;walk=Path.GetDirectoryName(walk))
            try{if((File.GetAttributes(walk)&FileAttributes.ReparsePoint)!=0)throw new IOException("A linked path is not supported: "+walk);}
            catch(FileNotFoundException){}	//	The first missing parent proves every deeper path is missing.
            catch(DirectoryNotFoundException){}
    }
    internal static void Replace(string path,Action<FileStream> write){
        CheckPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{
            // CreateNew fails rather than overwrite a clashing temp name, and Flush(true) pushes
            // the bytes to disk before the swap.
            using(FileStream output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){write(output);output.Flush(true);}
            if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
        }finally{File.Delete(temp);}
    }
    internal static Stream Resource(string name){
        Stream resource=Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if(resource==null)throw new IOException("Missing embedded resource: "+name);
        return resource;
    }
    internal static void Extract(string name,string path){
        Replace(path,delegate(FileStream output){using(Stream resource=Resource(name))resource.CopyTo(output);});
    }
    internal static void WriteText(string path,string value){
        byte[] bytes=System.Text.Encoding.UTF8.GetBytes(value);
        Replace(path,delegate(FileStream output){output.Write(bytes,0,bytes.Length);});
    }
}
