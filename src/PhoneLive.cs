/*
 * Tracks the social app's live streams in memory: which player hosts which stream, who watches it,
 * its likes and a short comment history. A host starts a stream and viewers join it. Start, Join
 * and Pulse only set a deadline 10 past the given now, so both sides must keep calling Pulse. Tick
 * stops streams whose deadline has passed or whose host source is reported unavailable, and drops
 * viewers whose deadline has passed. Leave and Stop keep the streams table and the
 * viewer-to-stream watching table in step. View copies the state for one player into the
 * serializable view classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravoLia.Telephone;

public sealed class WindyLiveSummary
{
    public string Id {get;set;} = "";
    public ulong Host {get;set;}
    public ulong Owner {get;set;}
    public ushort Device {get;set;}
    public string Handle {get;set;} = "";
    public bool Front {get;set;}
    public int Viewers {get;set;}
    public int Likes {get;set;}
}

public sealed class WindyLiveComment
{
    public string Handle {get;set;} = "";
    public string Text {get;set;} = "";
}

public sealed class WindyLiveView
{
    public int Protocol {get;set;} = 16;
    public ulong Player {get;set;}
    public string Session {get;set;} = "";
    public long Revision {get;set;}
    public List<WindyLiveSummary> Available {get;set;} = new();
    public WindyLiveSummary? Active {get;set;}
    public List<WindyLiveComment> Comments {get;set;} = new();
    public bool Casting {get;set;}
    public bool Liked {get;set;}
}

public sealed class PhoneLive
{
    public const int MaxStreams = 4;
    public const int MaxViewers = 16;
    public const int MaxComment = 140;
    private sealed class Stream
    {
        public string Id=null!; public string Handle=null!; public ulong Host; public ulong Owner; public ushort Device; public bool Front;
        /// <summary>
        /// Until is the stream's own deadline. Viewers maps each viewer to a separate deadline, and
        /// Likes is a set, so each player counts once.
        /// </summary>
        public double Until; public Dictionary<ulong,double> Viewers=new(); public HashSet<ulong> Likes=new();
        public List<WindyLiveComment> Comments=new(); public Dictionary<ulong,double> CommentTimes=new();
    }
    private readonly Dictionary<string,Stream> streams=new();
    /// <summary>
    /// Reverse index from viewer to stream id. A player watches at most one stream and is never
    /// kept as a viewer of a stream they host.
    /// </summary>
    private readonly Dictionary<ulong,string> watching=new();
    public void Clear() {streams.Clear(); watching.Clear();}
    public string Casting(ulong actor)=>streams.Values.FirstOrDefault(s=>s.Host==actor)?.Id??"";
    public bool SourceValid(ulong actor,string id,Func<ulong,ulong,ushort,bool> available)=>streams.TryGetValue(id??"",out Stream? s)&&s.Host==actor&&available(s.Host,s.Owner,s.Device);
    public string Watching(ulong actor) => watching.TryGetValue(actor,out string? id)?id:"";
    public string Start(ulong actor,ulong owner,ushort device,string handle,bool front,double now)
    {
        handle=PhoneWindy.Handle(handle);
        // Starting again while already hosting returns the existing id, and the new device, handle
        // and camera side are ignored.
        if(Casting(actor)!="")return Casting(actor);
        if(streams.Count>=MaxStreams)throw new InvalidOperationException("Quatre lives simultanés maximum.");
        // A new host stops watching whatever stream they were in.
        Leave(actor);
        Stream s=new(){Id=Guid.NewGuid().ToString("N"),Host=actor,Owner=owner,Device=device,Handle=handle,Front=front,Until=now+10};
        streams[s.Id]=s;
        return s.Id;
    }
    public void Join(ulong actor,string id,double now)
    {
        if(Casting(actor)!="")throw new InvalidOperationException("Arrêter ton live avant d'en rejoindre un autre.");
        Stream s=Find(id); if(s.Host==actor)throw new InvalidOperationException("Tu diffuses déjà ce live.");
        // The cap only blocks newcomers. With 16 viewers a 17th is refused, but one of the 16
        // joining again only refreshes their deadline.
        if(!s.Viewers.ContainsKey(actor)&&s.Viewers.Count>=MaxViewers)throw new InvalidOperationException("Ce live est complet (16 spectateurs).");
        Leave(actor); watching[actor]=id; s.Viewers[actor]=now+10;
    }
    public void Leave(ulong actor){if(watching.Remove(actor,out string? id)&&streams.TryGetValue(id,out Stream? s))s.Viewers.Remove(actor);}
    /// <summary>
    /// Each viewer's watching entry is removed along with the stream, so no viewer points at a
    /// missing id; the stream's likes and comments are discarded with it.
    /// </summary>
    public void Stop(ulong actor,string id){Stream s=Find(id);if(s.Host!=actor)throw new InvalidOperationException("Seul l'auteur peut arrêter ce live.");foreach(ulong v in s.Viewers.Keys.ToArray())watching.Remove(v);streams.Remove(id);}
    public void Camera(ulong actor,string id,bool front){Stream s=Find(id); if(s.Host!=actor)throw new InvalidOperationException("Caméra réservée à l'auteur."); s.Front=front;}
    public void Pulse(ulong actor,double now)
    {
        string id=Casting(actor); if(id!="")streams[id].Until=now+10;
        if(watching.TryGetValue(actor,out id)&&streams.TryGetValue(id,out Stream? s))s.Viewers[actor]=now+10;
    }
    public void Like(ulong actor,string id)
    { Stream s=Participant(actor,id); s.Likes.Add(actor); }
    public void Comment(ulong actor,string id,string handle,string text,double now)
    {
        Stream s=Participant(actor,id); text=(text??"").Trim();
        // Trimmed text must be 1 to 140 characters with no control characters, which also rejects
        // line breaks.
        if(text.Length<1||text.Length>MaxComment||text.Any(char.IsControl))throw new InvalidOperationException("Commentaire : 1 à 140 caractères.");
        // The gap is tracked per stream and per player: a second comment less than 1 after the
        // previous one throws.
        if(s.CommentTimes.TryGetValue(actor,out double last)&&now-last<1)throw new InvalidOperationException("Attendre une seconde entre deux commentaires.");
        // Only the 12 newest comments are kept, so the 13th drops the oldest.
        handle=PhoneWindy.Handle(handle); s.CommentTimes[actor]=now; s.Comments.Add(new(){Handle=handle,Text=text}); while(s.Comments.Count>12)s.Comments.RemoveAt(0);
    }
    private Stream Find(string? id){if(id==null||!streams.TryGetValue(id,out Stream? s))throw new InvalidOperationException("Ce live est terminé."); return s;}
    private Stream Participant(ulong actor,string id){Stream s=Find(id); if(s.Host!=actor&&Watching(actor)!=id)throw new InvalidOperationException("Rejoindre le live avant d'interagir."); return s;}
    /// <summary>
    /// Only the host of a stream that has not expired gets recipients, and only viewers whose own
    /// deadline is still ahead are included.
    /// </summary>
    public ulong[] Targets(ulong actor,string id,double now){return streams.TryGetValue(id,out Stream? s)&&s.Host==actor&&now<s.Until?s.Viewers.Where(p=>now<p.Value).Select(p=>p.Key).ToArray():Array.Empty<ulong>();}
    public bool Routes(string id,ulong target,double now)=>streams.TryGetValue(id,out Stream? s)&&now<s.Until&&s.Viewers.TryGetValue(target,out double until)&&now<until;
    public bool Tick(double now,Func<ulong,ulong,ushort,bool> available)
    {
        bool changed=false;
        // Iterates over copies because Stop and Leave remove entries from the collections being
        // walked.
        foreach(Stream s in streams.Values.ToArray())
        {
            if(now>=s.Until||!available(s.Host,s.Owner,s.Device)){Stop(s.Host,s.Id);changed=true;continue;}
            foreach(ulong v in s.Viewers.Where(p=>now>=p.Value).Select(p=>p.Key).ToArray()){Leave(v);changed=true;}
        }
        return changed;
    }
    public void Disconnect(ulong actor) {Leave(actor); string id=Casting(actor); if(id!="")Stop(actor,id);}
    private WindyLiveSummary Summary(Stream s)=>new(){Id=s.Id,Host=s.Host,Owner=s.Owner,Device=s.Device,Handle=s.Handle,Front=s.Front,Viewers=s.Viewers.Count,Likes=s.Likes.Count};
    public WindyLiveView View(ulong actor)
    {
        WindyLiveView v=new(){Player=actor,Available=streams.Values.Select(Summary).ToList()};
        string id=Casting(actor); v.Casting=id!=""; if(id=="")id=Watching(actor);
        // Comments are copied into new objects, so the returned view does not share the stored
        // list. Active prefers the stream the player hosts over one they watch.
        if(id!=""&&streams.TryGetValue(id,out Stream? s)){v.Active=Summary(s);v.Liked=s.Likes.Contains(actor);v.Comments=s.Comments.Select(c=>new WindyLiveComment(){Handle=c.Handle,Text=c.Text}).ToList();}
        return v;
    }
}
