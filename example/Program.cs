using System;
using StructuredUtil;

// dotnet run --project example -- remove FILE PATH | rename FILE PATH NEWNAME | copy SRC DEST
var util = new ECStructuredUtil();
int result = args[0] switch
{
    "remove" => util.Remove(args[1], args[2]),
    "rename" => util.Rename(args[1], args[2], args[3]),
    "copy" => util.CopyTo(args[1], args[2]),
    _ => throw new ArgumentException("usage: remove FILE PATH | rename FILE PATH NEWNAME | copy SRC DEST"),
};
util.Dispose();
Console.WriteLine($"0x{result:X8}");
return result == 0 ? 0 : 1;
