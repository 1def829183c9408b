/*
 * Runs the phone's photo, voice-note, video-call and live-broadcast traffic from a per-frame Tick.
 * Incoming chunks wait in a concurrent queue and are drained up to 64 per tick: host-bound chunks
 * go to ReceiveHost, which reassembles them, applies per-player rate limits and quotas, stores
 * photos and re-splits stream frames toward viewers or the call peer. Client-bound chunks go to
 * ReceiveLocal, which fills the photo store, the thumbnail cache and the RemoteLive and
 * RemoteVideo textures. Outgoing chunks wait in a reliable queue and a video queue that Tick
 * drains on a 25 ms cadence. Only one photo upload runs at a time, tracked by uploadId until a
 * notice or a 25-second deadline ends it.
 */
using System.Collections.Concurrent;
using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;

namespace BravoLia.Telephone;

/// <summary>
/// Holds the state for one phone session; Reset drops it, including the host store and camera, so a
/// new session starts empty.
/// </summary>
public sealed class PhoneMedia : IDisposable
{
    private readonly PhoneMod mod;
    private readonly Dictionary<string, Texture2D> thumbnails = new();
    /// <summary>
    /// For each photo id, the last request time and attempt count. Tick re-queues an id after 4 s
    /// while it has fewer than 3 attempts, so an id gets at most three fetch requests: attempt 1 at
    /// t=0, then about t=4 and t=8.
    /// </summary>
    private readonly Dictionary<string, (float At, int Attempts)> fetchAttempts = new();
    private readonly Queue<string> fetchQueue = new();
    /// <summary>
    /// Ids that PictureFor has already queued, so redrawing a missing picture does not queue it
    /// again; DecodePhoto clears the entry.
    /// </summary>
    private readonly HashSet<string> wanted = new();
    /// <summary>
    /// Photos waiting for a galleryAdd upload, paired with the owner at capture time; entries whose
    /// owner no longer holds the screen are discarded when dequeued.
    /// </summary>
    private readonly Queue<(string Id,ulong Owner)> captured = new();
    /// <summary>
    /// Id uploaded for the gallery but not yet listed in mod.Access.Gallery; Tick repeats
    /// galleryAdd every 2 s until it appears.
    /// </summary>
    private string galleryPending = "";
    private ulong galleryOwner;
    private float galleryRetry;
    private string uploadAccess = "";
    private ulong uploadOwner;
    private ushort? uploadDevice;
    private readonly PhoneMediaAssembler assembler = new();
    /// <summary>
    /// ConcurrentQueue filled through Enqueue; the Host flag picks ReceiveHost or ReceiveLocal.
    /// </summary>
    private readonly ConcurrentQueue<(ulong Actor,PhoneMediaChunk Chunk,bool Host)> incoming = new();
    /// <summary>
    /// A null Target means the chunk goes to the host, or loops into this machine's host path when
    /// it is the host. Otherwise Target is the small id of the player to reply to.
    /// </summary>
    private readonly Queue<(byte? Target,PhoneMediaChunk Chunk)> reliable = new(), video = new();
    /// <summary>
    /// liveFrame numbers outgoing broadcast frames; receivedLive is the newest incoming live frame
    /// shown, and older ones are dropped.
    /// </summary>
    private uint liveFrame, receivedLive;
    private float liveAt;
    private string localLive = "";
    /// <summary>
    /// Per-actor one-second window start and chunk count used by ReceiveHost's flood limit.
    /// </summary>
    private readonly Dictionary<ulong,(float Window,int Count)> budgets = new();
    /// <summary>
    /// Per-actor last forwarded stream: call id, frame number and time, used to drop stale or
    /// too-frequent frames.
    /// </summary>
    private readonly Dictionary<ulong,(string Call,uint Frame,float At)> frames = new();
    /// <summary>
    /// Last accepted photo fetch and new upload time per actor, for the 1 s and 2 s host rate
    /// limits.
    /// </summary>
    private readonly Dictionary<ulong,float> fetches = new(), uploads = new();
    private readonly string folder;
    private PhoneMediaStore? hostStore;
    private string currentCall = "", remoteCall = "", uploadId = "", uploadNumber = "", uploadText = "";
    private string uploadOperation = "sms";
    private float nextSend, nextFetch, nextUpload, nextCapture, nextPreview, remoteAt, uploadDeadline, nextCleanup;
    private string pendingPhoto = "";
    private bool photoRequested;
    private uint sendFrame, receivedFrame;
    public PhoneMediaStore Photos { get; }
    public PhoneCamera Camera { get; private set; }
    public Texture2D? RemoteLive { get; private set; }
    public Texture2D? RemoteVideo { get; private set; }
    public Texture2D? OpenPhoto { get; private set; }
    public bool PreviewPage { get; set; }
    public bool PhotoPage { get; set; }
    public bool FrontCamera { get; set; }
    public bool UploadBusy => uploadId != "";

    public PhoneMedia(PhoneMod mod,string folder)
    {
        this.mod = mod; this.folder = folder;
        Photos = new(Path.Combine(folder,"photos"),800);
        Camera = new(mod.MediaWarning);
    }
    /// <summary>
    /// Owns stays false on every client, because only BeginHost creates hostStore.
    /// </summary>
    public void BeginHost()=>hostStore=new(Path.Combine(folder,"server-media"),1000);
    public bool Owns(ulong actor,string id)=>hostStore!=null&&hostStore.Owns(actor,id);
    /// <summary>
    /// The cap counts the whole queue, whatever its kinds. With 300 chunks queued, a live or video
    /// chunk is dropped, while a photo chunk is kept until 8192.
    /// </summary>
    public void Enqueue(ulong actor,PhoneMediaChunk c,bool host){if(incoming.Count<(PhoneMediaRules.Stream(c.Kind)?256:8192))incoming.Enqueue((actor,c,host));}
    /// <summary>
    /// Order matters: incoming chunks are handled before the queues are drained, so replies
    /// produced this tick can go out in the same tick.
    /// </summary>
    public void Tick(PhoneSurface screen)
    {
        PhoneShutter.Poll(screen);
        float now=Time.realtimeSinceStartup; int budget=64;
        // Exceptions become status messages. On the host path, failed photo or voice uploads are
        // reported to the uploading actor by id, and other errors go to that actor's status.
        while(budget-->0&&incoming.TryDequeue(out var item)){try{if(item.Host&&NetworkInfo.IsHost)ReceiveHost(item.Actor,item.Chunk,now);else if(!item.Host)ReceiveLocal(item.Chunk,now);}
            catch(Exception e){if(item.Host){if(item.Chunk.Kind=="upload"||item.Chunk.Kind=="voiceUpload")mod.MediaUploadFailed(item.Actor,item.Chunk.Id,e.Message);else mod.MediaStatus(item.Actor,e.Message);}else mod.LocalStatus(e.Message);}}
        assembler.Expire(now);
        // Picks at most one captured photo not yet in the gallery, deleted or pending, and only
        // when nothing else is queued or uploading. This resumes syncing for photos taken while
        // locked.
        if(mod.ScreenUnlocked&&!UploadBusy&&captured.Count==0)
        {
            var id=Photos.Captured(mod.ScreenOwner).FirstOrDefault(id=>!mod.Access.Gallery.Contains(id)&&!mod.Access.Deleted.Contains(id)&&id!=galleryPending);
            if(id!=null)captured.Enqueue((id,mod.ScreenOwner));
        }
        if(galleryPending!=""&&mod.ScreenUnlocked&&galleryOwner==mod.ScreenOwner)
        {
            // The pending id is cleared once the gallery lists it; otherwise the request repeats
            // every 2 s.
            if(mod.Access.Gallery.Contains(galleryPending))galleryPending="";
            else if(now>=galleryRetry){galleryRetry=now+2;mod.Request("galleryAdd","","","","",false,0,galleryPending,0,"");}
        }
        if(mod.ScreenUnlocked||mod.VisibleWallpaper!="")
        {
            // ToArray is required because the loop writes into fetchAttempts while iterating it.
            foreach(var retry in fetchAttempts.ToArray())if(now-retry.Value.At>4&&retry.Value.Attempts<3)
            {fetchAttempts[retry.Key]=(now,retry.Value.Attempts);if(!fetchQueue.Contains(retry.Key))fetchQueue.Enqueue(retry.Key);}
            if(now>=nextFetch&&fetchQueue.Count>0)
            {
                // Fetch requests go out at most every 1.1 s, one id each. The attempt counter
                // rises even when nothing is sent.
                nextFetch=now+1.1f;string id=fetchQueue.Dequeue();fetchAttempts.TryGetValue(id,out var retry);
                fetchAttempts[id]=(now,retry.Attempts+1);
                // With the screen locked, only the visible wallpaper id is requested; any other
                // dequeued id spends an attempt without a request.
                if(mod.ScreenUnlocked)mod.Request("photoFetch","","","","",false,0,id,0,"");else if(id==mod.VisibleWallpaper)mod.Request("wallpaperFetch","","","","",false,0,id,0,"");
            }
        }
        if(mod.ScreenUnlocked&&!UploadBusy&&captured.Count>0&&now>=nextUpload)
        {
            var work=captured.Dequeue();
            // A captured photo whose owner differs from the current screen owner is dropped here
            // without uploading; one that fails to start shows why and the tick goes on.
            if(work.Owner==mod.ScreenOwner){nextUpload=now+2.1f;try{StartUpload(work.Id,"","","galleryAdd");}catch(Exception e){mod.LocalStatus(e.Message);}}
        }
        string live=mod.Live.Active?.Id??"";
        // A change of broadcast resets both frame counters, so the new stream's frame 1 is
        // accepted.
        if(live!=localLive){localLive=live;liveFrame=receivedLive=0;ClearLive();}
        // The live picture is cleared after 3 s without a new frame or when watching stops.
        if(!mod.IsWatching||now-liveAt>3)ClearLive();
        if(NetworkInfo.IsHost&&hostStore!=null&&now>=nextCleanup)
        {nextCleanup=now+60;hostStore.Prune(mod.PhotoReferenced,DateTime.UtcNow.AddMinutes(-15));}
        if(uploadId!=""&&now>=uploadDeadline){uploadId="";mod.LocalStatus("Transfert photo expiré, réessayer.");}
        if(now>=nextSend)
        {
            nextSend=now+.025f;int queued=0;
            // Up to 20 chunks go out every 25 ms. The first 4 slots prefer video, and later slots
            // prefer reliable. With 10 video and 30 reliable chunks queued, 4 video and 16
            // reliable chunks are sent. Skipped chunks still use a slot.
            while(queued++<20)
            {
                var q=queued<=4&&video.Count>0?video:reliable.Count>0?reliable:video;if(q.Count==0)break;var item=q.Dequeue();var c=item.Chunk;
                // Chunks from an earlier session are dropped, and so are untargeted stream frames
                // whose cast or call has ended or changed since capture.
                if(c.Session!=mod.View.Session)continue;if(c.Kind=="live"&&!item.Target.HasValue&&(!mod.IsCasting||c.Call!=mod.Live.Active!.Id))continue;if(c.Kind=="video"&&!item.Target.HasValue&&(!mod.CallActive||!mod.View.Call.Video||c.Call!=mod.View.Call.Id))continue;
                if(item.Target!=null)
                {
                    // Permissions are checked again at send time, so a viewer, call peer or reader
                    // who lost access in the meantime receives nothing.
                    var peer=PlayerIDManager.GetPlayerID(item.Target.Value);if(peer==null||!peer.IsValid)continue;if(c.Kind=="live"&&!mod.LiveRouteValid(c.Call,peer.PlatformID))continue;if(c.Kind=="video"&&!mod.MediaRouteValid(c.Call,peer.PlatformID))continue;if(c.Kind=="download"&&!mod.CanReadPhoto(peer.PlatformID,c.Id))continue;if(c.Kind=="voiceDownload"&&!mod.CanReadVoice(peer.PlatformID,c.Id))continue;
                    // A chunk addressed to this machine is looped into the local receive path
                    // instead of the network.
                    if(peer.IsMe)Enqueue(0,c,false);else PhoneMediaTransport.Reply(c,peer.SmallID);
                }
                else if(NetworkInfo.IsHost)Enqueue(PlayerIDManager.LocalPlatformID,c,true);else PhoneMediaTransport.Send(c);
            }
        }
        // A new call id resets the frame counters and clears the remote picture.
        var call=mod.View.Call;if(currentCall!=call.Id){currentCall=call.Id;receivedFrame=sendFrame=0;ClearRemote();}
        if(!(mod.CallActive&&call.PeerVideo)||now-remoteAt>3)ClearRemote();
        if(photoRequested&&!Camera.Busy)
        {
            // The owner and token are captured so the callback can tell whether the same user
            // still has the phone unlocked.
            photoRequested=false;ulong owner=mod.ScreenOwner;string token=mod.Access.Token;
            if(!Camera.Capture(screen,true,FrontCamera,true,bytes=>
            {
                // The photo is saved and marked captured even when the phone was locked meanwhile,
                // so the unlocked check in Tick uploads it later.
                string id=Guid.NewGuid().ToString("N");Photos.Save(id,owner,bytes);Photos.MarkCaptured(id,owner);
                if(mod.ScreenUnlocked&&mod.ScreenOwner==owner&&mod.Access.Token==token){captured.Enqueue((id,owner));
                    mod.LocalStatus("Photo prise • enregistrement dans la Galerie…");}
                else mod.LocalStatus("Photo conservée localement ; synchronisation au prochain déverrouillage.");mod.RefreshApp();
            }))mod.LocalStatus("Tenir le téléphone pour prendre la photo.");nextCapture=now+.03f;
        }
        bool streaming=mod.ScreenUnlocked&&mod.CallActive&&call.Video;
        if(screen!=null&&(screen.IsHeld||mod.IsCasting)&&!Camera.Busy)
        {
            bool firstPreview=Camera.Preview==null;
            if(mod.IsCasting&&now>=nextCapture)
            {
                // The casting rate is the lowest of the user's video fps, 15 and 60 divided by
                // viewers. Eight viewers with a 10 fps preference give 7.5 fps, a 0.133 s
                // interval. Zero viewers count as one, so the cap is 15.
                nextCapture=now+1/Math.Min(mod.Sounds.Preferences.VideoFps,Math.Min(15,60f/Math.Max(1,mod.Live.Active!.Viewers)));
                // The callback drops the frame if the broadcast stopped or switched while the
                // capture was running.
                string captureLive=mod.Live.Active?.Id??"";bool firstLive=Camera.Live==null;
                Camera.Capture(screen,false,mod.Live.Active?.Front==true,true,bytes=>
                {
                    if(bytes!=null&&mod.IsCasting&&mod.Live.Active?.Id==captureLive)
                        Queue(null,PhoneMediaRules.Split(mod.View.Session,Guid.NewGuid().ToString("N"),"live",bytes,captureLive,++liveFrame));
                    if(firstLive)mod.RefreshApp();
                },false,true);
            }
            else if(streaming&&now>=nextCapture)
            {
                // Casting takes priority over a video call, and a call takes priority over the
                // camera preview; only one capture starts per tick.
                nextCapture=now+1f/mod.Sounds.Preferences.VideoFps;string captureCall=call.Id;
                Camera.Capture(screen,false,true,true,bytes=>
                {
                    if(bytes!=null&&mod.CallActive&&mod.View.Call.Video&&mod.View.Call.Id==captureCall)
                        Queue(null,PhoneMediaRules.Split(mod.View.Session,Guid.NewGuid().ToString("N"),"video",bytes,captureCall,++sendFrame));
                    if(firstPreview)mod.RefreshApp();
                });
            }
            else if((PhotoPage||PreviewPage)&&now>=nextPreview)
            {
                nextPreview=now+1f/mod.Sounds.Preferences.PhotoFps;
                // Preview frames are only displayed; the callback refreshes the UI once, on the
                // first preview.
                Camera.Capture(screen,false,FrontCamera,false,_=>{if(firstPreview)mod.RefreshApp();},photoPreview:true);
            }
        }
    }
    public void QueueVoice(byte? target,PhoneMediaChunk[] chunks)=>Queue(target,chunks);
    private void Queue(byte? target,PhoneMediaChunk[] chunks)
    {
        // Stream chunks that overflow their queue are silently dropped. Other kinds throw once the
        // queue would exceed 4096 for voice or 512 otherwise. For example, 500 queued plus a
        // 20-chunk photo makes 520, which throws.
        var q=PhoneMediaRules.Stream(chunks[0].Kind)?video:reliable;
        if(q.Count+chunks.Length>(PhoneMediaRules.Stream(chunks[0].Kind)?256:PhoneMediaRules.Voice(chunks[0].Kind)?4096:512))
        { if(PhoneMediaRules.Stream(chunks[0].Kind))return; throw new InvalidOperationException("Transfert occupé, réessayer."); }
        // Untargeted upload chunks carry the current owner, device and access token, so the host
        // can attribute them.
        foreach(var chunk in chunks){if(target==null&&(chunk.Kind=="upload"||chunk.Kind=="voiceUpload")){chunk.Owner=mod.ScreenOwner;chunk.Device=mod.ScreenDevice;chunk.Access=mod.Access.Token;}q.Enqueue((target,chunk));}
    }
    private void ForgetGalleryPhoto(string id)
    {
        Photos.UnmarkCaptured(id);if(galleryPending==id)galleryPending="";
        // Rebuilds the captured queue without the id while keeping the order of the others.
        var remaining=captured.Where(c=>c.Id!=id).ToArray();captured.Clear();foreach(var c in remaining)captured.Enqueue(c);
        // Cancels the running upload only when it is this photo's gallery upload.
        if(uploadOperation=="galleryAdd"&&uploadId==id)uploadId="";
    }
    public void DeleteGalleryPhoto(string id)
    {
        ForgetGalleryPhoto(id);Photos.Delete(id);mod.Request("galleryDelete","","","","",false,0,id,0,"");
    }
    public void CapturePhoto(PhoneSurface screen)
    {
        // The gallery is limited to 100 photos. The capture itself waits in Tick until the camera
        // is free.
        if(!mod.ScreenUnlocked||screen==null||!screen.IsHeld||!screen.PlacementReady)mod.LocalStatus("Tenir le téléphone et attendre l'écran.");
        else if(mod.Gallery.Count>=100)mod.LocalStatus("Galerie pleine (100 photos). Supprimer une photo.");
        else{photoRequested=true;mod.LocalStatus("Prise de photo…");}
    }
    public void SendPhoto(string id,string number,string text) =>
        StartUpload(id,PhoneService.Normalize(number),text,"sms");
    public void SendWindyPhoto(string id,string text)=>StartUpload(id,"",text,"windyPost");
    /// <summary>
    /// Upload entry point for gallery sync, SMS and posts; it throws instead of queueing when
    /// locked or busy.
    /// </summary>
    private void StartUpload(string id,string number,string text,string operation)
    {
        if(!mod.ScreenUnlocked)throw new InvalidOperationException("Déverrouiller le téléphone.");
        if(UploadBusy)throw new InvalidOperationException("Une photo est déjà en cours d'envoi.");
        byte[] bytes=Photos.Read(id);if(!PhoneMediaRules.Jpeg(bytes,640,480))throw new InvalidOperationException("Photo invalide.");
        // Gallery uploads keep the photo's own id so the gallery entry matches. Other operations
        // use a fresh id, and the bytes are saved locally under it too.
        string transferId=operation=="galleryAdd"?id:Guid.NewGuid().ToString("N");
        Photos.Save(transferId,mod.ScreenOwner,bytes);
        Queue(null,PhoneMediaRules.Split(mod.View.Session,transferId,"upload",bytes,"",0));
        (uploadOwner,uploadDevice,uploadAccess)=(mod.ScreenOwner,mod.ScreenDevice,mod.Access.Token);
        (uploadId,uploadNumber,uploadText,uploadOperation)=(transferId,number,text,operation);
        uploadDeadline=Time.realtimeSinceStartup+25;mod.LocalStatus("Envoi de la photo…");
    }
    /// <summary>
    /// Returns true when the notice concerned media, so the caller stops handling it.
    /// </summary>
    public bool HandleNotice(PhoneNotice n)
    {
        if(n.Kind=="galleryRemoved")
        {if(Guid.TryParseExact(n.Number,"N",out _)){ForgetGalleryPhoto(n.Number);mod.RefreshApp();}return true;}
        if(n.Kind=="uploadFailed")
        {if(n.Number==uploadId){uploadId="";mod.LocalStatus(n.Text);}return true;}
        if(n.Kind!="uploadReady")return false;
        if(n.Number==uploadId)
        {string id=uploadId;uploadId="";
            if(mod.ScreenUnlocked && mod.ScreenOwner==uploadOwner && mod.ScreenDevice==uploadDevice && mod.Access.Token==uploadAccess)
            {
                // A gallery upload becomes galleryPending, which Tick confirms or retries after 2
                // s.
                if(uploadOperation=="galleryAdd"){galleryPending=id;galleryOwner=uploadOwner;galleryRetry=Time.realtimeSinceStartup+2;}
                mod.Request(uploadOperation,uploadNumber,"",uploadText,"",false,0,id,0,"");
            }}
        return true;
    }
    /// <summary>
    /// Serves a photo from the thumbnail cache, then from local storage. If it is missing or
    /// invalid, the photo is queued once for a fetch and null is returned until the download
    /// decodes.
    /// </summary>
    public Texture2D? PictureFor(string id)
    {
        if(!mod.IsPhotoKnown(id))return null;
        if(thumbnails.TryGetValue(id,out var texture)&&texture!=null)return texture;
        try{return DecodePhoto(id,Photos.Read(id));}
        catch(IOException){if(wanted.Add(id))fetchQueue.Enqueue(id);return null;}
        catch(InvalidOperationException){if(wanted.Add(id))fetchQueue.Enqueue(id);return null;}
    }
    public void ViewPhoto(string id){pendingPhoto=id;OpenPhoto=PictureFor(id);}
    private Texture2D DecodePhoto(string id,byte[]? bytes)
    {
        if(!mod.IsPhotoKnown(id) || !PhoneMediaRules.Jpeg(bytes,640,480))throw new InvalidOperationException("Photo reçue invalide.");
        var texture=new Texture2D(2,2,TextureFormat.RGB24,false);
        // The texture is destroyed if loading fails or throws, so a bad image leaves no orphan
        // texture.
        try{if(!ImageConversion.LoadImage(texture,bytes,false))throw new InvalidOperationException("Photo illisible.");}catch{UnityEngine.Object.Destroy(texture);throw;}
        if(thumbnails.TryGetValue(id,out var old)&&old!=null)UnityEngine.Object.Destroy(old);
        // The cache holds 18 textures; the nineteenth evicts and destroys the first key that is not
        // the photo being viewed.
        if(thumbnails.Count>=18){string first=thumbnails.Keys.First(k=>thumbnails[k]!=OpenPhoto);UnityEngine.Object.Destroy(thumbnails[first]);thumbnails.Remove(first);}
        // If this photo is the one being viewed, OpenPhoto switches to it when the download
        // finishes.
        thumbnails[id]=texture;wanted.Remove(id);fetchAttempts.Remove(id);if(pendingPhoto==id)OpenPhoto=texture;mod.RefreshApp();return texture;
    }
    public void Fetch(ulong actor,string id)
    {
        float now=Time.realtimeSinceStartup;
        // A host-side request limit: one fetch per actor per second; a faster request throws an
        // error that is relayed to the asker.
        if(fetches.TryGetValue(actor,out float last)&&now-last<1)throw new InvalidOperationException("Attendre avant de recharger une photo.");
        if(hostStore==null||!mod.CanReadPhoto(actor,id))throw new InvalidOperationException("Accès à cette photo refusé.");
        fetches[actor]=now;
        var player=PlayerIDManager.GetPlayerID(actor);if(player==null||!player.IsValid)return;
        // The download is split under the server session and addressed to the requester, whose
        // read permission is checked again at send time.
        Queue(player.SmallID,PhoneMediaRules.Split(mod.ServerSession,id,"download",hostStore.Read(id),"",0));
    }

    private void ReceiveHost(ulong actor,PhoneMediaChunk c,float now)
    {
        if(c.Session!=mod.ServerSession||c.Kind=="download"||c.Kind=="voiceDownload"||hostStore==null)return;
        var player=PlayerIDManager.GetPlayerID(actor);if(player==null||!player.IsValid)return;
        // The window restarts after one second. From the 901st chunk on, input is dropped without
        // updating the stored count, so the actor stays blocked until the window ends.
        budgets.TryGetValue(actor,out var budget);if(now-budget.Window>=1)budget=(now,0);
        if(++budget.Count>900)return;budgets[actor]=budget;
        if(c.Kind=="voiceUpload")mod.UploadOwner(actor,c);
        ulong callPeer=0;
        if(c.Kind=="live"&&mod.LiveTargets(actor,c.Call).Length==0)return;
        if(c.Kind=="video"&&!mod.MediaVideoRoute(actor,c.Call,out callPeer))return;
        // Stale frames are dropped before assembly to avoid rebuilding frames that would be
        // discarded anyway.
        if(PhoneMediaRules.Stream(c.Kind)&&frames.TryGetValue(actor,out var frame)&&frame.Call==c.Call&&c.Frame<=frame.Frame)return;
        var complete=assembler.Add(actor,c,now);if(complete==null)return;
        if(c.Kind=="voiceUpload"){mod.Notes.SaveUpload(actor,c,complete);return;}
        // Stream frames are checked against 320 and 240, and photos against 640 and 480.
        if(!PhoneMediaRules.Jpeg(complete,PhoneMediaRules.Stream(c.Kind)?320:640,PhoneMediaRules.Stream(c.Kind)?240:480))throw new InvalidOperationException("Image réseau invalide.");
        if(c.Kind=="upload")
        {
            ulong owner=mod.UploadOwner(actor,c);
            // Only new ids are rate-limited (2 s apart) and counted against the 200-photo quota,
            // so re-sending an owned id bypasses both.
            if(!hostStore.Owns(owner,c.Id)){if(uploads.TryGetValue(actor,out var last)&&now-last<2)throw new InvalidOperationException("Attendre deux secondes entre deux photos envoyées.");if(hostStore.OwnedCount(owner)>=200)throw new InvalidOperationException("Quota serveur de photos atteint pour ce joueur.");uploads[actor]=now;}
            hostStore.Save(c.Id,owner,complete);mod.MediaUploadReady(player,c.Id);return;
        }
        // Besides ordering, frames from one actor are forwarded at most once per 35 ms, about 28
        // per second.
        if(frames.TryGetValue(actor,out var lastForwarded)&&lastForwarded.Call==c.Call&&(c.Frame<=lastForwarded.Frame||now-lastForwarded.At<.035f))return;
        frames[actor]=(c.Call,c.Frame,now);
        // Each live frame is re-split once for each current viewer, under the server session.
        if(c.Kind=="live"){foreach(var viewer in mod.LiveTargets(actor,c.Call)){var peer=PlayerIDManager.GetPlayerID(viewer);if(peer!=null&&peer.IsValid)Queue(peer.SmallID,PhoneMediaRules.Split(mod.ServerSession,c.Id,"live",complete,c.Call,c.Frame));}return;}
        var other=PlayerIDManager.GetPlayerID(callPeer);if(other==null||!other.IsValid)return;
        Queue(other.SmallID,PhoneMediaRules.Split(mod.ServerSession,c.Id,"video",complete,c.Call,c.Frame));
    }
    private void ReceiveLocal(PhoneMediaChunk c,float now)
    {
        // Upload kinds are ignored here, and live, video and download chunks are accepted only
        // when they match what this phone is showing or expects.
        if(c.Session!=mod.View.Session||c.Kind=="upload"||c.Kind=="voiceUpload")return;
        if(c.Kind=="voiceDownload"&&!mod.IsVoiceKnown(c.Id))return;
        if(c.Kind=="live"&&(!mod.IsWatching||c.Call!=mod.Live.Active!.Id||c.Frame<=receivedLive))return;
        if(c.Kind=="video"&&(!mod.CallActive||!mod.View.Call.PeerVideo||c.Call!=mod.View.Call.Id||c.Frame<=receivedFrame))return;
        if(c.Kind=="download"&&!mod.IsPhotoKnown(c.Id))return;
        // Local assemblies all use actor key 0.
        var complete=assembler.Add(0,c,now);if(complete==null)return;
        if(c.Kind=="voiceDownload"){mod.Notes.Receive(c.Id,complete);return;}
        if(!PhoneMediaRules.Jpeg(complete,PhoneMediaRules.Stream(c.Kind)?320:640,PhoneMediaRules.Stream(c.Kind)?240:480))return;
        // Downloaded photos are stored with owner 0 before decoding.
        if(c.Kind=="download"){Photos.Save(c.Id,0,complete);DecodePhoto(c.Id,complete);return;}
        if(c.Kind=="live")
        {
            // Checked again after assembly because a newer frame may have completed first. The
            // existing texture is reused, and LoadImage resizes it.
            if(c.Frame<=receivedLive)return;var texture=RemoteLive;bool fresh=texture==null;if(fresh)texture=new(2,2,TextureFormat.RGB24,false);
            if(!ImageConversion.LoadImage(texture,complete,false)){if(fresh)UnityEngine.Object.Destroy(texture);return;}
            RemoteLive=texture;receivedLive=c.Frame;liveAt=now;if(fresh)mod.RefreshApp();return;
        }
        // The same reuse and ordering as live, for the call peer's video.
        if(c.Frame<=receivedFrame)return;var videoTexture=RemoteVideo;bool created=videoTexture==null;if(created)videoTexture=new(2,2,TextureFormat.RGB24,false);
        if(!ImageConversion.LoadImage(videoTexture,complete,false)){if(created)UnityEngine.Object.Destroy(videoTexture);return;}
        RemoteVideo=videoTexture;receivedFrame=c.Frame;remoteAt=now;remoteCall=c.Call;if(created)mod.RefreshApp();
    }
    private void ClearRemote(){if(RemoteVideo!=null){UnityEngine.Object.Destroy(RemoteVideo);RemoteVideo=null;mod.RefreshApp();}remoteCall="";}
    private void ClearLive(){if(RemoteLive!=null){UnityEngine.Object.Destroy(RemoteLive);RemoteLive=null;mod.RefreshApp();}}
    /// <summary>
    /// Wipes the viewer's private media while keeping host-relayed chunks when this machine is
    /// host, so other players' transfers continue.
    /// </summary>
    public void ClearPrivate()
    {
        foreach(var texture in thumbnails.Values)if(texture!=null)UnityEngine.Object.Destroy(texture);
        thumbnails.Clear();fetchQueue.Clear();fetchAttempts.Clear();wanted.Clear();captured.Clear();OpenPhoto=null;galleryPending=uploadId=pendingPhoto="";
        PhotoPage=PreviewPage=false;photoRequested=false;
        var pending=reliable.Where(x=>x.Target!=null).ToArray();reliable.Clear();
        if(NetworkInfo.IsHost)foreach(var x in pending)reliable.Enqueue(x);
        var hostMedia=incoming.Where(x=>x.Host).ToArray();incoming.Clear();
        if(NetworkInfo.IsHost)foreach(var x in hostMedia)incoming.Enqueue(x);
        ClearLive();
    }
    public void Reset()
    {
        // A full teardown: counters, all queues, assemblies, host limits and the host store are
        // dropped, and the camera is recreated.
        PhoneShutter.RestoreMenu();ClearPrivate();localLive="";receivedLive=liveFrame=0;
        incoming.Clear();reliable.Clear();video.Clear();assembler.Clear();budgets.Clear();frames.Clear();fetches.Clear();uploads.Clear();
        nextCleanup=0;hostStore=null;
        currentCall=remoteCall=uploadId=pendingPhoto="";receivedFrame=sendFrame=0;nextSend=nextPreview=nextCapture=0;PhotoPage=false;
        photoRequested=false;ClearRemote();OpenPhoto=null;Camera.Dispose();Camera=new(mod.MediaWarning);
    }
    /// <summary>
    /// Reset leaves a fresh camera, which is disposed here.
    /// </summary>
    public void Dispose(){Reset();Camera.Dispose();}
}
