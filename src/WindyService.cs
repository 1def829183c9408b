/*
 * Data shapes for the social feed. WindyDatabase holds accounts and posts together with a format
 * version. WindyView carries a page of posts as WindyPostView, with the viewer's identity, a
 * revision, and Offset and Total to locate the page.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace BravoLia.Telephone;
public sealed class WindyAccount{
 public ulong Player{get;set;}
 public List<string> Nonces{get;set;}=new();
 public string Handle{get;set;}="";
}
public sealed class WindyPost{
 public string Id{get;set;}="";public ulong Author{get;set;}
 public DateTime Utc{get;set;}public string Text{get;set;}="";
 public string Photo{get;set;}="";
}
public sealed class WindyDatabase{
 public int Version{get;set;}=1;
 public List<WindyAccount> Accounts{get;set;}=new();
 public List<WindyPost> Posts{get;set;}=new();
}
public sealed class WindyPostView{
 public string Id{get;set;}="";public string Handle{get;set;}="";
 public DateTime Utc{get;set;}public string Text{get;set;}="";
 public string Photo{get;set;}="";public bool Mine{get;set;}
}
/// <summary>
/// Protocol defaults to 16, the same value call updates are checked against.
/// </summary>
public sealed class WindyView{
 public int Protocol{get;set;}=16;public string Session{get;set;}="";
 public ulong Player{get;set;}public string Handle{get;set;}="";
 public ulong Owner{get;set;}public long Revision{get;set;}
 public int Offset{get;set;}public int Total{get;set;}
 public string Notice{get;set;}="";
 public List<WindyPostView>Posts{get;set;}=new();
}
