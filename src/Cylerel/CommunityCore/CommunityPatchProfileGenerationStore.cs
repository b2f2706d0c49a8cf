/*
 * Keeps one generation number for each product and game install in a small JSON file under local
 * app data, or under a fixture directory. The file is named by a SHA-256 hash of the product id
 * and the normalized root. Read checks that the stored product and root match, and rejects records
 * that are too large or not positive. Write refuses to go backwards and writes through a flushed
 * temporary file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cylerel.UniversalLauncher.Services;
namespace Cylerel.CommunityCore;

public sealed class CommunityPatchProfileGenerationStore
{
    readonly string _path;
    readonly string _product;
    readonly string _root;
    public CommunityPatchProfileGenerationStore(string gameRoot, string productId,string? fixtureDirectory=null)
    {_root=Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();_product=productId;
        string key=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(productId+"\n"+_root)));
    string directory=fixtureDirectory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CylerelUniversalLauncher","community-patch-profiles");
    CommunityRuntimeLease.CheckPath(directory);Directory.CreateDirectory(directory);_path=Path.Combine(directory,key+".json");
    }
    /// <summary>
    /// A missing file means no generation yet (0). A file over 4096 bytes is rejected before it is
    /// parsed.
    /// </summary>
    public long Read(){CommunityRuntimeLease.CheckPath(_path);if(!File.Exists(_path))return 0;if(new FileInfo(_path).Length>4096)throw new InvalidDataException("补丁配置版本记录无效。");var record=JsonSerializer.Deserialize<GenerationRecord>(File.ReadAllBytes(_path));
        if(record is null||record.ProductId!=_product||record.Root!=_root||record.Generation<=0)throw new InvalidDataException("补丁配置版本记录与所选客户端不一致。");return record.Generation;}
    public void Write(long generation)
    {
        if(generation<=0)throw new InvalidDataException("补丁配置版本无效。");
        var current=Read();if(generation<current)throw new InvalidDataException("补丁配置版本记录不能回退。");
        // The unique temp name with CreateNew never clobbers another writer's temp file. The
        // finally block deletes the temp file if the move did not happen.
        string temporary=_path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{using(FileStream stream=new(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(stream,new GenerationRecord(_product,_root,generation));
        stream.Flush(true);}
    CommunityRuntimeLease.CheckPath(_path);
        File.Move(temporary,_path,true);}
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    sealed record GenerationRecord(string ProductId,string Root,long Generation);
}
