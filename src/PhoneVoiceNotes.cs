/*
 * Records a voice note from the microphone clip that Fusion's voice receiver already fills, sends
 * it to the host, and caches and plays notes locally. Tick drives the process: it pulls new
 * microphone samples while recording, stops the recording at 15 seconds, retries pending downloads
 * and expires uploads. A recording, draft or upload is tied to the screen owner, device and access
 * token captured in Start, and Tick clears all of them once any of those changes. On the host, the
 * same class stores uploads in a separate store and answers fetch requests, with a two-second wait
 * per actor between new uploads and between fetches.
 */
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LabFusion.Player;
using LabFusion.Utilities;
using LabFusion.Voice;
using LabFusion.Voice.Unity;
using UnityEngine;
namespace BravoLia.Telephone;
public sealed class PhoneVoiceNotes : IDisposable {
 /// <summary>
 /// The Unity microphone clip is read by reflection from the receiver's private field; if that
 /// field is absent this is null and Start refuses to record.
 /// </summary>
 static readonly FieldInfo clipField=typeof(UnityVoiceReceiver).GetField("_voiceClip",BindingFlags.Instance|BindingFlags.NonPublic);
 /// <summary>
 /// uploads and fetches hold, per actor, the realtime of the last accepted new upload or fetch, for
 /// the two-second wait.
 /// </summary>
 readonly PhoneMod mod;readonly PhoneNoteStore local,server;readonly Dictionary<ulong,float>uploads=[],fetches=[];PhoneNoteRecorder? recorder;
 /// <summary>
 /// owner, device and access are snapshots from Start that Scope compares against; pending is the
 /// note id waiting to download, and upload is the id of the note being sent, empty when nothing is
 /// in flight.
 /// </summary>
 float started,deadline;ulong owner;ushort?device;string access="",pending="",upload="",recipient="";
 public string DownloadingId=>pending;public string PlayingId{get;private set;}="";
 float downloadAt;int downloadTries;
 public float InputLevel{get;private set;}
 public string MicrophoneStatus{get;private set;}="";
 int capturedSamples;
 AudioClip? inputClip;int inputCursor;float lastInput;
 public bool Recording=>recorder!=null;
 public bool Draft=>draft!=null;
 public bool Sending=>upload!="";
 public float Elapsed=>Recording?Math.Min(PhoneVoiceNoteRules.Seconds,Time.realtimeSinceStartup-started):PhoneVoiceNoteRules.Duration(draft!);
 byte[]?draft;GameObject?go;AudioSource?source;AudioClip?clip;
 public PhoneVoiceNotes(PhoneMod mod,string dir){this.mod=mod;local=new(Path.Combine(dir,"voice-cache"),2000,2000);server=new(Path.Combine(dir,"server-voice"),100,1000);}
 public void Start(){
  if(!(mod.ScreenUnlocked&&PhoneVoice.Ready&&!VoiceInfo.IsMuted&&clipField!=null)||VoiceInfo.VoiceManager.GetReceiver()==null)throw new InvalidOperationException("Activer le micro Fusion et déverrouiller le téléphone.");
  if(mod.CallActive||mod.View.Call.State!="Idle"||mod.IsCasting||mod.IsWatching||Sending)throw new InvalidOperationException("Quitter l’appel ou le live avant d’enregistrer.");
  // Stopping playback first also abandons any pending download. The 48000 recorder is provisional:
  // ReadMicrophone replaces it once the real clip rate is known.
  StopPlayback();draft=null;owner=mod.ScreenOwner;device=mod.ScreenDevice;access=mod.Access.Token;recorder=new(PhoneVoiceNoteRules.HighRate);
  inputClip=null;capturedSamples=0;MicrophoneStatus="Démarrage du micro…";InputLevel=0;
  // Priming sets the read cursor to the current write position, so audio captured before the press
  // is not included.
  started=Time.realtimeSinceStartup;lastInput=started;ReadMicrophone(primeBacklog:true);mod.RefreshApp();
 }
 bool Scope=>mod.ScreenUnlocked&&mod.ScreenOwner==owner&&mod.ScreenDevice==device&&mod.Access.Token==access;
 public bool Capture(byte[] audio)=>Recording;
 void ReadMicrophone(bool primeBacklog=false){
  if(!Recording||!Scope)return;
  if(VoiceInfo.IsMuted)throw new InvalidOperationException("Activer le micro Fusion avant d’enregistrer.");
  var receiver=VoiceInfo.VoiceManager?.GetReceiver();
  var mic=receiver==null?null:clipField?.GetValue(receiver) as AudioClip;
  // The clip and the capture may take a moment to appear, so a null clip or idle capture is
  // tolerated for two seconds after Start before it fails; until then the next Tick tries again.
  if(mic==null){if(Time.realtimeSinceStartup-started>2)throw new InvalidOperationException("Fusion n’a pas ouvert le micro. Vérifier le périphérique sélectionné.");return;}
  var microphone=UnityVoiceReceiver.GetValidMicrophoneName();
  int position=Microphone.GetPosition(microphone);
  if(!Microphone.IsRecording(microphone)){if(Time.realtimeSinceStartup-started>2)throw new InvalidOperationException("Le micro Fusion n’est pas en cours de capture.");return;}
  // A position outside the clip is skipped for this tick.
  if(position<0||position>=mic.samples)return;
  // On the first read, or when Fusion swaps clips, the recorder restarts at the highest supported
  // rate not above the clip's rate. For example, 44100 Hz gives 32000 and 22050 gives 16000.
  // Anything the old recorder held is discarded.
  if(primeBacklog||inputClip!=mic){
   recorder=new(mic.frequency>=PhoneVoiceNoteRules.HighRate?PhoneVoiceNoteRules.HighRate:mic.frequency>=32000?32000:mic.frequency>=16000?16000:8000);
   inputClip=mic;inputCursor=position;lastInput=Time.realtimeSinceStartup;
   return;
  }
  var available=PhoneMicrophoneRules.Available(inputCursor,position,mic.samples);
  // If no new samples arrive, a still cursor is tolerated for two seconds and then treated as a
  // stalled device.
  if(available==0){
   if(Time.realtimeSinceStartup-lastInput>2)throw new InvalidOperationException("Le curseur du micro reste immobile. Vérifier le périphérique Fusion.");
   return;
  }
  float now=Time.realtimeSinceStartup;
  // If more time has passed than the clip holds (samples/frequency, one second for a 48000-sample
  // clip at 48000 Hz), the span between cursor and position may already be overwritten. The cursor
  // resyncs and that span is dropped.
  if(now-lastInput>mic.samples/(float)mic.frequency){
   inputCursor=position;lastInput=now;return;
  }
  // The buffer holds available frames times channels because GetData returns interleaved channels.
  // It is copied into a managed array before mixing.
  var raw=new Il2CppStructArray<float>(available*mic.channels);
  if(!mic.GetData(raw,inputCursor))throw new InvalidOperationException("Lecture du micro impossible.");
  var samples=new float[raw.Length];InteropUtilities.Copy(raw.Pointer,IntPtr.Size,raw.Length,samples);inputCursor=position;lastInput=now;capturedSamples+=available;MicrophoneStatus="Micro actif";
  short[] mono=PhoneMicrophoneRules.Mono(samples,mic.channels);
  // The level saturates at 1 once Peak reaches 0.1.
  InputLevel=Math.Min(1,PhoneMicrophoneRules.Peak(mono)*10);
  recorder!.Capture(mod.Ambient.Mix(mod,mono,mic.frequency),mic.frequency,now-started);
 }
 /// <summary>
 /// Reads the last samples before detaching the recorder. If scope was lost, the recording is
 /// discarded instead of becoming a draft.
 /// </summary>
 public void Stop(){if(!Recording)return;ReadMicrophone();var r=recorder!;recorder=null;if(!Scope){draft=null;return;}draft=PhoneMicrophoneRules.Audible(r.Finish(Time.realtimeSinceStartup-started));MicrophoneStatus="Vocal prêt";InputLevel=0;mod.RefreshApp();}
 public void Send(string number){
  if(!Scope||draft==null||Sending)throw new InvalidOperationException("Enregistrer un vocal avant de l’envoyer.");
  // The random id names the upload both in the chunks and in the host reply that Notice matches.
  // The host must answer within 30 seconds or Tick drops the upload.
  recipient=PhoneService.Normalize(number);upload=Guid.NewGuid().ToString("N");deadline=Time.realtimeSinceStartup+30;
  try{mod.Media.QueueVoice(null,PhoneMediaRules.Split(mod.View.Session,upload,"voiceUpload",draft!));}
  catch{upload="";throw;}
  mod.RefreshApp();
 }
 public bool Notice(PhoneNotice n){
  // Only replies whose Number equals the in-flight upload id are consumed; all others return
  // false.
  if(n.Number!=upload||upload=="")return false;
  if(n.Kind=="uploadFailed"){upload="";mod.LocalStatus(n.Text);return true;}
  if(n.Kind!="uploadReady")return false;
  string id=upload;upload="";
  // On success, the draft is cached under the upload id, after the oldest cached note if the cache
  // is full, and an sms request carries that id to the recipient. If scope was lost in the
  // meantime, the upload is forgotten but the reply still counts as handled.
  if(Scope){local.Evict();local.Save(0,id,draft!);mod.Request("sms",recipient,"","","",false,0,"",0,id);draft=null;mod.VoiceSent();mod.RefreshApp();}
  return true;
 }
 public void SaveUpload(ulong actor,PhoneMediaChunk chunk,byte[] bytes){
  ulong owner=mod.UploadOwner(actor,chunk);
  // The wait applies only to a note id this owner does not already have, so re-saving an existing
  // id is not delayed.
  if(!server.Owns(owner,chunk.Id)){
   if(uploads.TryGetValue(actor,out float at)&&Time.realtimeSinceStartup-at<2)throw new InvalidOperationException("Attendre avant d’envoyer un autre vocal.");
   uploads[actor]=Time.realtimeSinceStartup;
  }
  server.Save(owner,chunk.Id,bytes);mod.MediaUploadReady(PlayerIDManager.GetPlayerID(actor),chunk.Id);
 }
 /// <summary>
 /// Rounds up to whole seconds, so 3.2 s becomes 4.
 /// </summary>
 public int Duration(ulong owner,string id){if(!server.Owns(owner,id))throw new InvalidOperationException("Vocal indisponible pour cet expéditeur.");return(int)Math.Ceiling(PhoneVoiceNoteRules.Duration(server.Read(id)));}
 public void Fetch(ulong actor,string id){
  if(fetches.TryGetValue(actor,out var at)&&Time.realtimeSinceStartup-at<2)throw new InvalidOperationException("Attendre le chargement du vocal.");
  // The stamp is taken before the access check, so refused requests also count toward the
  // two-second wait.
  fetches[actor]=Time.realtimeSinceStartup;
  if(!mod.CanReadVoice(actor,id))throw new InvalidOperationException("Accès à ce vocal refusé.");
  var p=PlayerIDManager.GetPlayerID(actor);if(p==null||!p.IsValid)return;
  mod.Media.QueueVoice(p.SmallID,PhoneMediaRules.Split(mod.ServerSession,id,"voiceDownload",server.Read(id)));
 }
 /// <summary>
 /// Unknown ids are ignored. PlayingId is set after Play because Play calls StopPlayback, which
 /// resets it.
 /// </summary>
 public void Receive(string id,byte[] bytes){if(!mod.IsVoiceKnown(id))return;local.Evict();local.Save(0,id,bytes);if(pending==id){pending="";Play(bytes);PlayingId=id;}mod.RefreshApp();}
 public void Listen(string id){
  if(!mod.IsVoiceKnown(id)||pending==id)return;
  StopPlayback();
  // A cached copy plays at once. Otherwise any unreadable cache entry is forgotten and the note is
  // requested from the host.
  if(local.TryRead(id,out var audio)){Play(audio);PlayingId=id;mod.RefreshApp();}
  else{
   local.Forget(id);
   pending=id;downloadTries=0;FetchPending();
  }
 }
 void FetchPending(){
  // downloadAt and downloadTries feed the ten-second retry in Tick.
  downloadAt=Time.realtimeSinceStartup;
  downloadTries++;
  mod.LocalStatus("Chargement du vocal…");
  mod.Request("voiceFetch","","","","",false,0,"",0,pending);
  mod.RefreshApp();
 }
 public void Preview(){if(Scope&&draft!=null){StopPlayback();Play(draft);}}
 void Play(byte[] bytes){
  if(!mod.ScreenUnlocked)throw new InvalidOperationException("Déverrouiller le téléphone.");
  var samples=PhoneVoiceNoteRules.Decode(bytes);StopPlayback();
  // Each playback uses a fresh object with a non-spatial source and no doppler or reverb, so the
  // note sounds the same wherever the player stands.
  if(go)UnityEngine.Object.Destroy(go);go=new GameObject("RP_VoiceMessagePlayback");source=go.AddComponent<AudioSource>();
  source.spatialBlend=0;source.dopplerLevel=0;source.playOnAwake=false;source.loop=false;
  source.bypassReverbZones=true;source.reverbZoneMix=0;
  // The clip is mono, at the rate stored in the note bytes.
  clip=AudioClip.Create("WindyPhone_VoiceNote",samples.Length,1,PhoneVoiceNoteRules.SampleRate(bytes),false);
  clip.SetData(samples,0);source.clip=clip;source.volume=.9f;source.Play();
 }
 public void StopPlayback(){
  PlayingId="";pending="";
  if(source){source.Stop();source.clip=null;}
  if(clip){UnityEngine.Object.Destroy(clip);clip=null;}
 }
 public void Tick(){
  // Each request waits 10 seconds. Listen's first request sets tries to 1, retries at 10 and 20
  // seconds bring it to 3, and at 30 seconds the download expires. A note that has become unknown
  // is simply dropped.
  if(pending!=""&&Time.realtimeSinceStartup-downloadAt>=10){
   if(!mod.IsVoiceKnown(pending))StopPlayback();
   else if(downloadTries<3)FetchPending();
   else{
    var expired=pending;StopPlayback();
    mod.MediaWarning("Téléchargement vocal expiré : "+expired);
    mod.LocalStatus("Téléchargement du vocal expiré. Réessayer.");
   }
  }
  if(PlayingId!=""&&source&&!source.isPlaying){PlayingId="";mod.RefreshApp();}
  // Losing scope discards any recording, draft or upload.
  if((Recording||Draft||Sending)&&!Scope){Clear();return;}
  if(Recording){
   // Recording stops at 15 seconds, the same cap Elapsed applies.
   try{ReadMicrophone();if(Time.realtimeSinceStartup-started>=PhoneVoiceNoteRules.Seconds)Stop();}
   catch(Exception e){recorder=null;draft=null;InputLevel=0;MicrophoneStatus=e.Message;mod.MediaWarning("Capture vocal : "+e.Message+" | échantillons="+capturedSamples);mod.LocalStatus(e.Message);}
  }
  if(Sending&&Time.realtimeSinceStartup>deadline){upload="";mod.LocalStatus("Envoi du vocal expiré.");}
  if(!mod.ScreenUnlocked)StopPlayback();
 }
 public void Clear(){MicrophoneStatus="";capturedSamples=0;inputClip=null;InputLevel=0;recorder=null;draft=null;upload="";StopPlayback();mod.RefreshApp();}
 public void Dispose(){Clear();if(go)UnityEngine.Object.Destroy(go);go=null;source=null;}
}
