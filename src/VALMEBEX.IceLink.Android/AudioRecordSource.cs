/*
 * Captures 16-bit PCM microphone audio with Android's AudioRecord and raises it as audio frames,
 * and also steers the device's output route. The constructor picks the capture mode. It uses
 * VoiceCommunication unless the device model is in a static list shared by all instances, in which
 * case it uses plain Mic. In VoiceCommunication mode it puts the AudioManager into communication
 * mode and registers a receiver that moves output between speaker, wired headset and Bluetooth SCO
 * as headsets come and go; in Mic mode a lighter receiver only requests a timestamp reset. DoStart
 * builds the recorder and optional effects on a dispatched thread and launches CaptureLoop. DoStop
 * clears isCapturing, waits for isStopped, then releases everything, and DoDestroy unregisters
 * whichever receiver the constructor registered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using Android.Bluetooth;
using Android.Content;
using Android.Media;
using Android.Media.Audiofx;

using VALMEBEX.IceLink;
using VALMEBEX.IceLink.Pcm;

namespace VALMEBEX.IceLink.Android {
/// <summary>
/// A source subclass that captures audio using the AudioRecord API.
/// </summary>
/// <see cref="VALMEBEX.IceLink.Source" />
public class AudioRecordSource
    : AudioSource
{

    #region "Android Audio Device Selection"

    /// <summary>
    /// Static set shared by every instance. The constructor tests Build.Model against it with an
    /// exact, case-sensitive match, so edits made through the methods below only affect sources
    /// created afterwards.
    /// </summary>
    private static HashSet<string> voiceCommunicationBlackList = new HashSet<string> { "Nexus 5", "Nexus 9", "SC-04E", "GT-I9500", "SCH-I959", "SHV-E300K", "SHV-E300L", "SHV-E300S", "GT-I9505", "GT-I9508", "GT-I9508C", "SGH-M919N", "SAMSUNG-SGH-I337Z", "SAMSUNG-SGH-I337", "SGH-M919V", "SCH-R970C", "SCH-R970X", "SCH-I545L", "SPH-L720T", "SPH-L720", "SM-S975L", "SGH-S970G", "SGH-M919", "SCH-R970", "SCH-I545", "SCH-I545PP", "GT-I9507", "GT-I9507V", "GT-I9515", "GT-I9515L", "GT-I9505X", "GT-I9508V", "GT-I9506", "SHV-E330K", "SHV-E330L", "SC-04F", "SCL23", "SM-G900H", "SM-G9008W", "SM-G9009W", "SM-G900F", "SM-G900FQ", "SM-G900I", "SM-G900M", "SM-G900MD", "SM-G900T1", "SM-G900T4", "SM-G900R7", "SAMSUNG-SM-G900AZ", "SAMSUNG-SM-G900A", "SM-G900W8", "SM-G9006W", "SM-G900K", "SM-G900L", "SM-G900R6", "SM-G900S", "SM-G900P", "SM-S903VL", "SM-G900T", "SM-G900T3", "SM-G900R4", "SM-G900V", "SM-G900X", "SM-G906K", "SM-G906L", "SM-G906S", "HUAWEI Y530-U051", "XT1022", "HTC Desire 828 dual sim" };

    /// <summary>
    /// Adds specified device model to VoiceCommunication Mode Blacklist.
    /// </summary>
    /// <param name="deviceModel">Device Model which should not use VoiceCommunication mode for audio capture.</param>
    public static void AddDeviceToVoiceCommunicationBlackList(string deviceModel)
    {
        // HashSet.Add ignores a model that is already present, so adding the same model twice
        // leaves one entry.
        voiceCommunicationBlackList.Add(deviceModel);
    }

    /// <summary>
    /// Removes specified device model from VoiceCommunication Mode Blacklist.
    /// </summary>
    /// <param name="deviceModel">Device Model which should not use VoiceCommunication mode for audio capture.</param>
    public static void RemoveDeviceFromVoiceCommunicationBlackList(string deviceModel)
    {
        // Removing a model that is not in the set does nothing and raises no error.
        voiceCommunicationBlackList.Remove(deviceModel);
    }

    /// <summary>
    /// Get current VoiceCommunication Mode Blacklist.
    /// </summary>
    /// <returns>Device Models(s) Array.</returns>
    public static string[] GetVoiceCommunicationBlackList()
    {
        // Copies the set into a new array sized to its current count, so changing the returned
        // array leaves the list untouched; the order follows the set's enumeration and is not
        // guaranteed to match the order in which models were added.
        string [] tempArray = new string[voiceCommunicationBlackList.Count];
        voiceCommunicationBlackList.CopyTo(tempArray);
        return tempArray;
    }

    #endregion

    #region "Headphone Detection and routing"

    /// <summary>
    /// Assigned only in the constructor's VoiceCommunication branch. That is the same branch that
    /// registers HeadSetReceiver, which relies on it.
    /// </summary>
    private AudioManager audioManager;
    private HeadSetReceiver headSetReceiver;
    /// <summary>
    /// Matches the "state" extra of the headset plug broadcast, where 0 means unplugged and 1 means
    /// plugged.
    /// </summary>
    private const int phoneSpeaker = 0;
    private const int wiredHeadSet = 1;
    /// <summary>
    /// Remembers the last non-Bluetooth route, speaker or wired, so that a Bluetooth disconnect can
    /// restore it.
    /// </summary>
    private int localAudioOutlet;
    private Context context;

    /// <summary>
    /// Registered only in VoiceCommunication mode, for headset plug and Bluetooth headset
    /// connection broadcasts. It writes the owning source's routing fields directly.
    /// </summary>
    private class HeadSetReceiver : BroadcastReceiver
    {
        private AudioRecordSource audioRecordSource;

        public HeadSetReceiver(AudioRecordSource audioRecordSource)
        {
            this.audioRecordSource = audioRecordSource;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            //Plugging in /Plugging out Earphones can have some latency.
            //This can lead to ADSP warning 'Slow Talk Progress' and can negatively impact the user experience.
            //In mute or unmute - Might take some time, so, we need to reset the clock
            audioRecordSource.ForceTimestampReset = true;

            if (intent.Action.Equals(Intent.ActionHeadsetPlug))
            {
                // A missing extra yields -1, which falls to the default case and is handled like
                // an unplug.
                var state = intent.GetIntExtra("state", -1);
                switch (state)
                {
                    case phoneSpeaker:
                        audioRecordSource.audioManager.SpeakerphoneOn = true;
                        audioRecordSource.audioManager.WiredHeadsetOn = false;
                        audioRecordSource.localAudioOutlet = phoneSpeaker;
                        // In every plug case a connected Bluetooth headset wins. The wired or
                        // speaker choice is recorded in localAudioOutlet first, then output is
                        // pulled back to SCO, so the recorded choice is ready when Bluetooth
                        // drops.
                        if (audioRecordSource.IsBluetoothHeadsetConnected())
                        {
                            audioRecordSource.RouteToBluetoothHeadset();
                        }
                        break;
                    case wiredHeadSet:
                        audioRecordSource.audioManager.SpeakerphoneOn = false;
                        audioRecordSource.audioManager.WiredHeadsetOn = true;
                        audioRecordSource.localAudioOutlet = wiredHeadSet;
                        if (audioRecordSource.IsBluetoothHeadsetConnected())
                        {
                            audioRecordSource.RouteToBluetoothHeadset();
                        }
                        break;
                    default:
                        // If not sure
                        audioRecordSource.audioManager.SpeakerphoneOn = true;
                        audioRecordSource.audioManager.WiredHeadsetOn = false;
                        audioRecordSource.localAudioOutlet = phoneSpeaker;
                        if (audioRecordSource.IsBluetoothHeadsetConnected())
                        {
                            audioRecordSource.RouteToBluetoothHeadset();
                        }
                        break;
                }
            }

            // Checked separately from the plug branch; one intent carries one action, so at most
            // one of the two branches runs.
            if (intent.Action.Equals(BluetoothHeadset.ActionConnectionStateChanged))
            {
                // A missing state extra defaults to 0, Android's disconnected profile state, so it
                // is handled as a disconnect.
                int state = intent.GetIntExtra(BluetoothProfile.ExtraState, 0);

                switch (state)
                {
                    // Ends SCO and restores the route saved in localAudioOutlet. For example, if a
                    // wired headset was plugged in while Bluetooth was active, output returns to
                    // the wired headset once Bluetooth disconnects.
                    case (int)ProfileState.Disconnected:
                        audioRecordSource.audioManager.BluetoothScoOn = false;
                        audioRecordSource.audioManager.StopBluetoothSco();
                        if(audioRecordSource.localAudioOutlet == phoneSpeaker)
                        {
                            audioRecordSource.audioManager.SpeakerphoneOn = true;
                            audioRecordSource.audioManager.WiredHeadsetOn = false;
                            break;
                        }
                        else if(audioRecordSource.localAudioOutlet == wiredHeadSet)
                        {
                            audioRecordSource.audioManager.SpeakerphoneOn = false;
                            audioRecordSource.audioManager.WiredHeadsetOn = true;
                            break;
                        }
                        break;
                  
                    // The intermediate connecting and disconnecting states match no case and
                    // change nothing.
                    case (int)ProfileState.Connected:
                        audioRecordSource.RouteToBluetoothHeadset();
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Check if any BT Headphone is connected as of now.
    /// </summary>
    /// <returns>true is any bt headset is connected, else false.</returns>
    public bool IsBluetoothHeadsetConnected()
    {
        // DefaultAdapter is null on devices without Bluetooth.
        var adapter = BluetoothAdapter.DefaultAdapter;

        // True only when an adapter exists, is switched on, and reports the headset profile as
        // Connected.
        return (adapter != null && adapter.IsEnabled && adapter.GetProfileConnectionState(ProfileType.Headset) == ProfileState.Connected);
    }

    /// <summary>
    /// Route the SCO Traffic to BT Headset.
    /// </summary>
    public void RouteToBluetoothHeadset()
    {
        //Force Audio Manager to BT Headset
        audioManager.SpeakerphoneOn = false;
        audioManager.WiredHeadsetOn = false;
        // Speaker and wired flags are cleared first so that SCO is the only route left selected.
        audioManager.BluetoothScoOn = true;
        audioManager.StartBluetoothSco();
    }

    #endregion

    /// <summary>
    /// Creates a new AudioRecordSource.
    /// </summary>
    /// <param name="context">The AndroidContext for the application.</param>
    /// <param name="config">The AudioConfig to use when creating the source.</param>
    public AudioRecordSource(Context context, AudioConfig config)
        : base(new VALMEBEX.IceLink.Pcm.Format(config))
    {
        // Default capture mode; the blacklist check below replaces it with Mic.
        AudioSource = global::Android.Media.AudioSource.VoiceCommunication;

        if (context == null)
        {
            throw new Exception("Context cannot be null.");
        }
        // Construction fails before any routing change or receiver registration if RECORD_AUDIO is
        // not granted.
        if (context.CheckCallingOrSelfPermission(global::Android.Manifest.Permission.RecordAudio) != global::Android.Content.PM.Permission.Granted)
        {
            throw new Exception("Audio capture permission has not been granted. Please add android.permission.RECORD_AUDIO to your application manifest.");
        }


        if (voiceCommunicationBlackList.Contains(global::Android.OS.Build.Model))
        {
            //Use MIC
            AudioSource = global::Android.Media.AudioSource.Mic;
            Log.Info(String.Format("MIC mode is being used for Device : {0}.", global::Android.OS.Build.Model));            
        }
        else
        {
            //Use VoiceCommunication
            Log.Info(String.Format("VoiceCommunication mode is being used for Device : {0}.", global::Android.OS.Build.Model));            
        }

        this.context = context;

        // Routing is only touched in VoiceCommunication mode. It starts on the loudspeaker, and
        // localAudioOutlet is set to match.
        if (AudioSource == global::Android.Media.AudioSource.VoiceCommunication)
        {
            audioManager = (AudioManager)this.context.GetSystemService(Context.AudioService);
            audioManager.Mode = Mode.InCommunication;
            audioManager.SpeakerphoneOn = true;
            audioManager.WiredHeadsetOn = false;
            localAudioOutlet = phoneSpeaker;

            //Register Configuration Changed
            var receiverFilter = new IntentFilter();
            receiverFilter.AddAction(Intent.ActionHeadsetPlug);
            receiverFilter.AddAction(BluetoothHeadset.ActionConnectionStateChanged);
            headSetReceiver = new HeadSetReceiver(this);
            // Tied to this context until DoDestroy unregisters it.
            this.context.RegisterReceiver(headSetReceiver, receiverFilter);

            // Routes at once to a headset that is already connected, rather than waiting for a
            // connection broadcast.
            if (IsBluetoothHeadsetConnected())
            {
                RouteToBluetoothHeadset();
            }
        }
        else
        {
            // Mic mode leaves routing alone and only listens for plug events so it can request a
            // timestamp reset.
            headsetStateReceiver = new HeadsetStateReceiver(this);
            this.context.RegisterReceiver(headsetStateReceiver, new IntentFilter(Intent.ActionHeadsetPlug));
        }
    }

    /// <summary>
    /// Destroys the AudioRecordSource.
    /// </summary>
    protected override void DoDestroy()
    {
        // Each receiver field is set to null after it is unregistered, so a second DoDestroy does
        // not unregister it again.
        if (headSetReceiver != null)
        {
            context.UnregisterReceiver(headSetReceiver);
            headSetReceiver = null;
        }
        if (headsetStateReceiver != null)
        {
            context.UnregisterReceiver(headsetStateReceiver);
            headsetStateReceiver = null;
        }
    }

    /// <summary>
    /// Audio Source.
    /// </summary>
    public global::Android.Media.AudioSource AudioSource { get; set; }

    /// <summary>
    /// If true, and an acoustic echo canceler is available, it will be used.
    /// </summary>
    public bool UseAcousticEchoCanceler { get; set; }

    /// <summary>
    /// If true, and an automatic gain control is available, it will be used.
    /// </summary>
    public bool UseAutomaticGainControl { get; set; }

    /// <summary>
    /// If true, and a noise suppressor is available, it will be used.
    /// </summary>
    public bool UseNoiseSuppressor { get; set; }

    /// <summary>
    /// Calculates the delay, in milliseconds, introduced by an AudioRecord instance.
    /// </summary>
    /// <param name="config">The AudioRecord config.</param>
    /// <returns>The delay, in milliseconds.</returns>
    public static int getBufferDelay(AudioConfig config)
    {
        int clockRate = config.ClockRate;
        int channelCount = config.ChannelCount;
        var channelConfig = channelCount == 1 ? ChannelIn.Mono : ChannelIn.Stereo;
        int size = AudioRecord.GetMinBufferSize(clockRate, channelConfig, Encoding.Pcm16bit);
        // Bytes per millisecond of 16-bit PCM: clockRate × channels × 2 / 1000, so 48000 Hz stereo
        // gives 192. Dividing the recorder's minimum buffer size by this gives whole milliseconds,
        // truncated; a 7680-byte minimum would return 40.
        int chunk = (clockRate * channelCount * 2) / 1000;
        return size / chunk;
    }

    private AudioRecord audioRecord;
    private AcousticEchoCanceler aec;
    private AutomaticGainControl agc;
    private NoiseSuppressor ns;
    private int bufferLength;
    private bool isCapturing;
    private bool isStopped;
    private HeadsetStateReceiver headsetStateReceiver;

    /// <summary>
    /// Gets the inputs.
    /// </summary>
    /// <returns>The inputs.</returns>
    public override Future<SourceInput[]> GetInputs()
    {
        // Resolves at once with an empty array; this source exposes no selectable inputs.
        var future = new Promise<SourceInput[]>();
        future.Resolve(new SourceInput[] { });
        return future;
    }

    /// <summary>
    /// Gets the label.
    /// </summary>
    /// <returns>The label.</returns>
    public override string Label { get { return "Android AudioRecord Source"; } }

    /// <summary>
    /// Executed when the source is starting. When overriding this method, it is
    /// important that <c>base.DoStart</c> is NOT called from the overriding method.
    /// </summary>
    protected override Future<object> DoStart()
    {
        var future = new Promise<object>();
        // All setup runs on a dispatched thread, and the promise is resolved or rejected from
        // there. Callers must wait on the returned future before assuming the recorder exists.
        ManagedThread.Dispatch(() =>
        {
            try
            {
                int clockRate = OutputFormat.ClockRate;
                var channelConfig = OutputFormat.ChannelCount == 1 ? ChannelIn.Mono : ChannelIn.Stereo;
                int minBufferSize = AudioRecord.GetMinBufferSize(clockRate, channelConfig, Encoding.Pcm16bit);
                // GetMinBufferSize reports unsupported rates or channel layouts as non-positive
                // values.
                if (minBufferSize <= 0)
                {
                    throw new Exception("Audio capture min buffer size must be greater than 0.");
                }
                // The same byte count sizes both the recorder's internal buffer and CaptureLoop's
                // read buffer, so each read asks for one minimum buffer of audio.
                bufferLength = minBufferSize;
                audioRecord = new AudioRecord(AudioSource, clockRate, channelConfig, Encoding.Pcm16bit, bufferLength);
                // The half-built recorder is released before the throw. The outer catch turns the
                // exception into a rejected promise.
                if (audioRecord.State != global::Android.Media.State.Initialized)
                {
                    audioRecord.Release();
                    throw new Exception("Could not start audio capture using specified configuration.");
                }
                // Effects are only tried on API 16 and later; on older versions the Use flags are
                // ignored. The flags are read only here, so they must be set before start.
                if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.JellyBean)
                {
                    // Each effect has its own try, so a failure is logged without blocking the
                    // other effects or the start of capture.
                    try
                    {
                        if (UseAcousticEchoCanceler && AcousticEchoCanceler.IsAvailable)
                        {
                            // Created on the recorder's session id so it processes this recorder's
                            // audio.
                            aec = AcousticEchoCanceler.Create(audioRecord.AudioSessionId);
                            if (aec != null)
                            {
                                // Enabled is read back after SetEnabled because the request can be
                                // refused. The result only decides which message is logged.
                                if (!aec.Enabled)
                                {
                                    aec.SetEnabled(true);
                                }
                                if (aec.Enabled)
                                {
                                    Log.Info("Acoustic echo canceler is active.");
                                }
                                else
                                {
                                    Log.Warn("Acoustic echo canceler was created, but could not be enabled.");
                                }
                            }
                            else
                            {
                                Log.Warn("Acoustic echo canceler is available, but could not be created.");
                            }
                        }
                        else
                        {
                            Log.Info("Acoustic echo canceler is not available.");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Log.Error(String.Format("Acoustic echo canceler could not be enabled. {0}", ex.Message));
                    }
                    try
                    {
                        if (UseAutomaticGainControl && AutomaticGainControl.IsAvailable)
                        {
                            agc = AutomaticGainControl.Create(audioRecord.AudioSessionId);
                            if (agc != null)
                            {
                                if (!agc.Enabled)
                                {
                                    agc.SetEnabled(true);
                                }
                                if (agc.Enabled)
                                {
                                    Log.Info("Automatic gain control is active.");
                                }
                                else
                                {
                                    Log.Warn("Automatic gain control was created, but could not be enabled.");
                                }
                            }
                            else
                            {
                                Log.Warn("Automatic gain control is available, but could not be created.");
                            }
                        }
                        else
                        {
                            Log.Info("Automatic gain control is not available.");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Log.Error(String.Format("Automatic gain control could not be enabled. {0}", ex.Message));
                    }
                    try
                    {
                        if (UseNoiseSuppressor && NoiseSuppressor.IsAvailable)
                        {
                            ns = NoiseSuppressor.Create(audioRecord.AudioSessionId);
                            if (ns != null)
                            {
                                if (!ns.Enabled)
                                {
                                    ns.SetEnabled(true);
                                }
                                if (ns.Enabled)
                                {
                                    Log.Info("Noise suppressor is active.");
                                }
                                else
                                {
                                    Log.Warn("Noise suppressor was created, but could not be enabled.");
                                }
                            }
                            else
                            {
                                Log.Warn("Noise suppressor is available, but could not be created.");
                            }
                        }
                        else
                        {
                            Log.Info("Noise suppressor is not available.");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Log.Error(String.Format("Noise suppressor could not be enabled. {0}", ex.Message));
                    }
                }
                // isCapturing and isStopped are set before the thread starts, so a DoStop issued
                // right away sees a running capture and waits for it.
                audioRecord.StartRecording();
                isCapturing = true;
                isStopped = false;
                new ManagedThread((th) =>
                {
                    CaptureLoop();
                }).Start();
                // Resolves once the capture thread is launched, not when the first frame arrives.
                future.Resolve(null);
            }
            catch (Exception ex)
            {
                future.Reject(ex);
            }
        });
        return future;
    }

    /// <summary>
    /// Executed when the source is stopping. When overriding this method, it is
    /// important that <c>base.DoStop</c> is NOT called from the overriding method.
    /// </summary>
    protected override Future<object> DoStop()
    {
        var future = new Promise<object>();
        ManagedThread.Dispatch(() =>
        {
            try
            {
                // CaptureLoop checks this flag only between reads, so shutdown can wait for up to
                // one blocking Read.
                isCapturing = false;
                // Polls every 10 ms until CaptureLoop sets isStopped. This keeps the recorder from
                // being stopped or released while the capture thread may still be reading from it.
                while (!isStopped)
                {
                    ManagedThread.Sleep(10);
                }
                if (audioRecord != null)
                {
                    audioRecord.Stop();
                }
                // Each effect release swallows its own exception, so one failure cannot skip the
                // other releases or the recorder's.
                try
                {
                    if (aec != null)
                    {
                        aec.Release();
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    if (agc != null)
                    {
                        agc.Release();
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    if (ns != null)
                    {
                        ns.Release();
                    }
                }
                catch (Exception)
                {
                }
                if (audioRecord != null)
                {
                    audioRecord.Release();
                }
                future.Resolve(null);
            }
            catch (Exception ex)
            {
                future.Reject(ex);
            }
        });
        return future;
    }

    private void CaptureLoop()
    {
        // Raises the capture thread to audio priority once, at loop start, if it is not already
        // there.
        if (global::Android.OS.Process.GetThreadPriority(global::Android.OS.Process.MyTid()) != global::Android.OS.ThreadPriority.UrgentAudio)
        {
            global::Android.OS.Process.SetThreadPriority(global::Android.OS.ThreadPriority.UrgentAudio);
        }
        // A single buffer is reused for every read.
        byte[] tempBuffer = new byte[bufferLength];
        while (isCapturing)
        {
            var timestamp = -1L;
            // Blocks until data arrives. A zero or negative result is dropped, and the loop reads
            // again.
            int read = audioRecord.Read(tempBuffer, 0, tempBuffer.Length);
            if (read > 0)
            {
                try
                {
                    // Only the first read bytes are wrapped. A 3840-byte buffer whose read
                    // returned 1920 yields a 1920-byte frame, and CalculateDuration derives its
                    // duration from that byte count.
                    DataBuffer dataBuffer = DataBuffer.Wrap(tempBuffer, 0, read);
                    dataBuffer.LittleEndian = OutputFormat.LittleEndian;
                    var audioBuffer = new AudioBuffer(dataBuffer, OutputFormat);
                    var audioFrame = new AudioFrame(CalculateDuration(dataBuffer.Length), audioBuffer);
                    // Every frame carries the same -1 value; the loop never measures a capture
                    // time.
                    audioFrame.SystemTimestamp = timestamp;
                    RaiseFrame(audioFrame);
                }
                catch (Exception ex)
                {
                    // A failure raised by a downstream consumer is logged, and the loop goes on
                    // with the next read.
                    Log.Error("Could not raise frame from AudioRecordSource.", ex);
                }
            }
        }
        // Tells the polling DoStop that no further Read will run.
        isStopped = true;
    }

    #region "Headset reciever will increse latency"

    /// <summary>
    /// Used only in Mic mode. Unlike HeadSetReceiver, it changes no routing and only flags a
    /// timestamp reset on the base source.
    /// </summary>
    private class HeadsetStateReceiver : BroadcastReceiver
    {
        private AudioSource source;

        public HeadsetStateReceiver(AudioSource source)
        {
            this.source = source;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            //Plugging in /Plugging out head phones can have some latency.
            //This can lead to ADSP warning 'Slow Talk Progress' and can negetively impact the user experience.
            //In mute or unmute - Might take some time, so, we need to reset the clock
            source.ForceTimestampReset = true;
        }   
    }
    #endregion
}
}
