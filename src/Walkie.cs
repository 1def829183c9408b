/*
 * Fires the phone's photo shutter from a held controller's B button while the photo page is open,
 * disabling that rig's menu tap meanwhile and restoring its earlier flag afterwards. PhoneSounds
 * builds eight cached synthetic tone clips, plays them through one lazily created 2D audio source,
 * and saves each settings change to a temporary file that is then moved over the JSON settings
 * file. For voice, PhoneStreamEncoder feeds PhonePcmResampler, which passes samples through
 * PhoneVoiceFilter and interpolates them down to a wire rate, then cuts 10 ms frames that
 * PhoneStreamPcm packs, validates and decodes.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BravoLia.Telephone
{
    public static class PhoneShutter
    {
        /// <summary>
        /// Realtime timestamp before which presses are ignored; Press moves it 0.3 s ahead of each
        /// accepted shot.
        /// </summary>
        private static float nextShot;
        /// <summary>
        /// Rig whose menu tap is currently forced off, paired with the flag it had before so
        /// RestoreMenu can put it back.
        /// </summary>
        private static ControllerRig menuRig;
        private static bool previousMenuDisabled;

        public static bool Owns(BaseController controller)
            => PhoneMod.Instance?.OwnsPhotoController(controller) ?? false;

        /// <summary>
        /// A controller is chosen only when the screen is placed, the photo page is open and that
        /// hand holds the phone; with no such controller the menu is restored and nothing fires.
        /// </summary>
        public static void Poll(PhoneSurface screen)
        {
            BaseController left = null, right = null;
            bool photo = screen != null && screen.PlacementReady && PhoneMod.Instance?.Media?.PhotoPage == true;
            if (photo)
            {
                if (screen.HoldsLeft) left = BoneLib.Player.LeftController;
                if (screen.HoldsRight) right = BoneLib.Player.RightController;
            }
            if (left == null && right == null) { RestoreMenu(); return; }
            ControllerRig rig = BoneLib.Player.ControllerRig;
            // When the rig changes, the old rig is restored first and the new rig's flag is
            // recorded before it is overwritten, so the value put back later is the player's own
            // setting.
            if (menuRig != rig) { RestoreMenu(); if (rig != null) { menuRig = rig; previousMenuDisabled = rig.IsMenuTapDisabled; } }
            if (menuRig != null) menuRig.IsMenuTapDisabled = true;
            if (left != null && left.GetBButtonDown()) Press(left);
            if (right != null && right.GetBButtonDown()) Press(right);
        }
        public static void Press(BaseController controller)
        {
            // Rejects controllers the mod does not own and presses inside the cooldown, so a shot
            // at 10.0 s blocks further shots until 10.3 s.
            if (!Owns(controller) || Time.realtimeSinceStartup < nextShot) return;
            nextShot = Time.realtimeSinceStartup + 0.3f;
            PhoneMod.Instance?.ShutterPhoto();
        }

        /// <summary>
        /// menuRig is cleared before the write, so repeated calls restore at most once.
        /// </summary>
        public static void RestoreMenu()
        {
            ControllerRig rig = menuRig;
            menuRig = null;
            if (rig != null) rig.IsMenuTapDisabled = previousMenuDisabled;
        }
    }

    public sealed class PhoneSounds : IDisposable
{
    public PhonePreferences Preferences { get; private set; } = new PhonePreferences();
    private readonly UnityEngine.AudioClip[] clips=new UnityEngine.AudioClip[8];
    private readonly string file;
    private UnityEngine.GameObject go; private UnityEngine.AudioSource source;
    /// <summary>
    /// A missing file keeps the defaults; unreadable or invalid JSON also falls back to defaults
    /// instead of throwing.
    /// </summary>
    public PhoneSounds(string file)
    {
        this.file=file;
        if(System.IO.File.Exists(file))
        {
            try{Preferences=System.Text.Json.JsonSerializer.Deserialize<PhonePreferences>(System.IO.File.ReadAllText(file))??new PhonePreferences();Preferences.Validate();}
            catch(Exception){Preferences=new PhonePreferences();}
        }
    }
    public void Select(bool call,int choice)
    {
        // The copy is edited and validated, written to a .tmp file and moved over the settings
        // file with overwrite; Preferences is replaced only after the move, so a failed write
        // leaves the in-memory settings unchanged.
        var p=Preferences.Copy();if(call)p.CallTone=choice;else p.MessageTone=choice;p.Validate();
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        System.IO.File.WriteAllText(file+".tmp",System.Text.Json.JsonSerializer.Serialize(p));
        System.IO.File.Move(file+".tmp",file,true);Preferences=p;Play(call,choice);
    }
    public void SetVolume(float value)
    {
        // Volume is clamped to 0..1 before Validate, so 1.4 is stored as 1.
        var p=Preferences.Copy();p.RingVolume=Math.Max(0,Math.Min(1,value));p.Validate();
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        System.IO.File.WriteAllText(file+".tmp",System.Text.Json.JsonSerializer.Serialize(p));
        System.IO.File.Move(file+".tmp",file,true);Preferences=p;Message();
    }
    public void SetFps(bool video,int fps)
    {
        var p=Preferences.Copy();if(video)p.VideoFps=fps;else p.PhotoFps=fps;p.Validate();
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        System.IO.File.WriteAllText(file+".tmp",System.Text.Json.JsonSerializer.Serialize(p));
        System.IO.File.Move(file+".tmp",file,true);Preferences=p;
    }
    public void SetTheme(string theme)
    {
        var p=Preferences.Copy();p.Theme=theme;p.Validate();
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        System.IO.File.WriteAllText(file+".tmp",System.Text.Json.JsonSerializer.Serialize(p));
        System.IO.File.Move(file+".tmp",file,true);Preferences=p;
    }
    public void SetLanguage(string language)
    {
        var p=Preferences.Copy();p.Language=language;p.Validate();
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        System.IO.File.WriteAllText(file+".tmp",System.Text.Json.JsonSerializer.Serialize(p));
        System.IO.File.Move(file+".tmp",file,true);Preferences=p;
    }
    /// <summary>
    /// Names are indexed by tone choice 0..3; choice 3 is silent because Clip returns null for it.
    /// </summary>
    public static readonly string[] CallNames={"Classique","Cristal","Orbital","Silencieux"};
    public static readonly string[] MessageNames={"Note","Duo","Carillon","Silencieux"};
    public UnityEngine.AudioClip Clip(bool call,int choice)
    {
        if(choice==3)return null;
        // Call tones use cache slots 0..3 and message tones 4..7; message choice 2 lands in slot
        // 6.
        int index=(call?0:4)+choice;if(clips[index]!=null)return clips[index];
        // Mono at 24 kHz: a call clip is 2 s (48000 samples), a message clip 0.65 s (15600
        // samples).
        float length=call?2f:.65f;var samples=new float[(int)(24000*length)];
        for(int i=0;i<samples.Length;i++)
        {
            float time=i/24000f;
            int baseTone=call?choice switch{0=>440,1=>660,_=>520}:choice switch{0=>880,1=>740,_=>1040};
            // Choice 1 adds 220 Hz on alternate eighths of a second (call: 660 then 880 Hz);
            // choice 2 steps up 0, 110, 220, 330 Hz every 0.1 s.
            float tone=baseTone+(choice==1?(int)(time*8)%2*220:0)+(choice==2?(int)(time*10)%4*110:0);
            // Call tones sound twice, from 0 to 0.3 s and from 0.45 to 0.75 s; message tones sound
            // once for 0.45 s.
            bool on=call?(time<.3f||(time>.45f&&time<.75f)):time<.45f;
            // Ramps gain over 1/80 s (12.5 ms) at the start and end of the whole clip.
            float envelope=Math.Min(1f,time*80)*Math.Min(1f,Math.Max(0f,(length-time)*80));
            samples[i]=on?.65f*envelope*(float)Math.Sin(2*Math.PI*tone*time):0f;
        }
        clips[index]=UnityEngine.AudioClip.Create("RP_Tone_"+index,samples.Length,1,24000,false);
        clips[index].SetData(new Il2CppStructArray<float>(samples),0);
        return clips[index];
    }
    /// <summary>
    /// The source is created on first play with spatialBlend 0 so tones are not positioned in 3D;
    /// volume comes from RingVolume.
    /// </summary>
    public void Message()=>Play(false,Preferences.MessageTone);public void Play(bool call,int choice)
    {var clip=Clip(call,choice);if(clip==null)return;if(source==null){go=new UnityEngine.GameObject("RP_LocalPhoneSounds");source=go.AddComponent<UnityEngine.AudioSource>();source.spatialBlend=0f;source.playOnAwake=false;}source.PlayOneShot(clip,Preferences.RingVolume);}
    /// <summary>
    /// Destroys the audio object and every cached clip and empties the cache, so a later Clip call
    /// rebuilds tones.
    /// </summary>
    public void Dispose(){if(go!=null)UnityEngine.Object.Destroy(go);source=null;go=null;foreach(var c in clips)if(c!=null)UnityEngine.Object.Destroy(c);System.Array.Clear(clips,0,clips.Length);}
}
public static class PhoneStreamPcm
{
    /// <summary>
    /// 480 samples is one 10 ms frame at 48 kHz.
    /// </summary>
    public const int Rate=48000;public const int FrameSamples=480;
    public static byte[] Pack(short[] samples,int rate=Rate)
    {
        // A frame must hold exactly rate/100 samples: 160, 320 or 480.
        if(!(rate==16000||rate==32000||rate==PhoneStreamPcm.Rate)||samples==null||samples.Length!=rate/100)throw new ArgumentException("Trame PCM invalide.");
        // Layout is a four-byte tag, the rate as a four-byte BitConverter integer, then raw
        // samples; a 48 kHz frame is 8 + 960 = 968 bytes.
        var bytes=new byte[8+samples.Length*2];bytes[0]=(byte)'W';bytes[1]=(byte)'P';bytes[2]=(byte)'C';bytes[3]=(byte)'3';
        BitConverter.GetBytes(rate).CopyTo(bytes,4);Buffer.BlockCopy(samples,0,bytes,8,samples.Length*2);return bytes;
    }
    public static bool Valid(byte[] b)
    {
        if(b==null||b.Length<8||b[0]!='W'||b[1]!='P'||b[2]!='C'||b[3]!='3')return false;
        int rate=BitConverter.ToInt32(b,4);
        return(rate==16000||rate==32000||rate==PhoneStreamPcm.Rate)&&b.Length==8+rate/100*2;
    }
    public static short[] Decode(byte[] b,int outputRate)
    {
        if(!Valid(b)||outputRate<8000||outputRate>192000)throw new ArgumentException("Trame PCM invalide.");
        // Decode linearly interpolates to outputRate/100 samples; from 16 kHz to 48 kHz, output 1
        // sits at input position 1/3, a third of the way from input 0 to input 1.
        int inputRate=BitConverter.ToInt32(b,4);var input=new short[inputRate/100];Buffer.BlockCopy(b,8,input,0,input.Length*2);int n=outputRate/100;var output=new short[n];
        for(int i=0;i<n;i++)
        {double position=(double)i*inputRate/outputRate;int a=(int)position,z=Math.Min(a+1,input.Length-1);
        output[i]=(short)(input[a]+(input[z]-input[a])*(position-a));}
        return output;
    }
}
/// <summary>
/// Keeps counters across pushes so fractional positions carry between buffers; it only reduces or
/// keeps the rate, since Push ignores input below the output rate.
/// </summary>
public sealed class PhonePcmResampler
{
    private readonly int outputRate;
    private int inputRate;
    private long inputIndex,outputIndex;
    private double previous;
    private PhoneVoiceFilter filter;
    public PhonePcmResampler(int rate){outputRate=rate;}
    public void Push(short[] pcm,int rate,Action<short> emit)
    {
        if(pcm==null||rate<outputRate||rate>192000)return;
        if(inputRate!=rate)
        {
            // A change of input rate rebuilds the filter and resets positions, so earlier samples
            // do not affect the new stream.
            inputRate=rate;filter=new PhoneVoiceFilter(rate,outputRate*.4);inputIndex=outputIndex=0;previous=0;
        }
        foreach(short source in pcm)
        {
            double sample=filter.Process(source/32768f);
            double position=outputIndex*(double)inputRate/outputRate;
            // Output k lies at input position k·in/out and is emitted once the current input index
            // reaches it, interpolating from the previous sample; at 48 kHz to 32 kHz output 1
            // lies at 1.5 and is emitted at input 2 with factor 0.5.
            while(position<=inputIndex)
            {
                double factor=inputIndex==0?1:position-(inputIndex-1);
                double value=previous+(sample-previous)*factor;
                emit((short)Math.Clamp(value*32767,-32767,32767));
                outputIndex++;position=outputIndex*(double)inputRate/outputRate;
            }
            previous=sample;inputIndex++;
        }
    }
}
/// <summary>
/// The wire rate is the highest of 48000, 32000 or 16000 not above the input rate, so 44100 Hz
/// input is sent at 32000 Hz.
/// </summary>
public sealed class PhoneStreamEncoder
{
    private readonly List<short> frame=new();
    private int sourceRate,wireRate;
    private PhonePcmResampler resampler;
    public void Push(short[] pcm,int inputRate,Action<byte[]> send)
    {
        if(pcm==null||inputRate<16000)return;
        if(sourceRate!=inputRate)
        {
            sourceRate=inputRate;wireRate=inputRate>=PhoneStreamPcm.Rate?PhoneStreamPcm.Rate:inputRate>=32000?32000:16000;
            resampler=new PhonePcmResampler(wireRate);frame.Clear();
        }
        resampler.Push(pcm,inputRate,sample=>
        {
            frame.Add(sample);
            // Samples left over after a full frame stay in the list and are completed by the next
            // Push.
            if(frame.Count==wireRate/100){send(PhoneStreamPcm.Pack(frame.ToArray(),wireRate));frame.Clear();}
        });
    }
}
}
