// Thin native layer over Debian's webrtc-audio-processing 0.3 (libwebrtc-audio-processing-dev) with the AudioProcessingFM* functions that src/VALMEBEX.IceLink.AudioProcessing/Native.cs declares.
#include <stdint.h>
#include <string.h>
#include <vector>
#include <webrtc/common.h>
#include <webrtc/modules/audio_processing/include/audio_processing.h>
#include <webrtc/modules/interface/module_common_types.h>

#define API extern "C"

typedef void *(*fm_alloc_callback)(int size);
typedef void (*fm_release_callback)(void *ptr);
typedef void (*fm_log_callback)(const char *message);

// Delay hint for set_stream_delay_ms (not the tail length); the delay-agnostic AEC estimates the real delay itself.
static const int kStreamDelayMs = 5;

struct apm_state {
  fm_alloc_callback alloc;
  fm_release_callback release;
  fm_log_callback error_log, debug_log;
  webrtc::AudioProcessing *apm;
  int rate, channels, mobile;
  size_t frame_samples;               // interleaved samples in 10 ms
  std::vector<int16_t> rev_in, cap_in, cap_out;  // partial 10 ms pieces and processed samples not yet returned
};

static void say(apm_state *s, const char *msg) {
  if (s->error_log) s->error_log(msg);
}

static int run(apm_state *s, int16_t *samples, bool reverse) {
  webrtc::AudioFrame frame;
  frame.UpdateFrame(0, 0, samples, s->frame_samples / s->channels, s->rate, webrtc::AudioFrame::kNormalSpeech,
                    webrtc::AudioFrame::kVadUnknown, s->channels);
  int err;
  if (reverse) {
    err = s->apm->ProcessReverseStream(&frame);
  } else {
    s->apm->set_stream_delay_ms(kStreamDelayMs);
    err = s->apm->ProcessStream(&frame);
    if (err == 0) memcpy(samples, frame.data_, s->frame_samples * sizeof(int16_t));
  }
  if (err != 0) say(s, reverse ? "AudioProcessingFM: ProcessReverseStream failed" : "AudioProcessingFM: ProcessStream failed");
  return err;
}

API void *AudioProcessingFMCreate(fm_alloc_callback alloc, fm_release_callback release, fm_log_callback error_log,
                                  fm_log_callback debug_log, unsigned clock_rate, unsigned channels, int mobile) {
  if (clock_rate != 8000 && clock_rate != 16000 && clock_rate != 32000 && clock_rate != 48000) {
    if (error_log) error_log("AudioProcessingFM: clock rate must be 8000, 16000, 32000 or 48000");
    return NULL;
  }
  if (channels < 1 || channels > 2) {
    if (error_log) error_log("AudioProcessingFM: channel count must be 1 or 2");
    return NULL;
  }
  if (mobile && clock_rate > 16000) {  // AECM in 0.3 fails ProcessStream above 16 kHz
    if (debug_log) debug_log("AudioProcessingFM: AECM supports 8/16 kHz only, using the full AEC");
    mobile = 0;
  }
  // The webrtc::Config identifiers are symbols shared with libwebrtc_audio_processing, so this library must
  // not be built with hidden visibility or these options are silently ignored.
  webrtc::Config config;
  config.Set<webrtc::ExtendedFilter>(new webrtc::ExtendedFilter(true));
  config.Set<webrtc::DelayAgnostic>(new webrtc::DelayAgnostic(true));
  webrtc::AudioProcessing *apm = webrtc::AudioProcessing::Create(config);
  if (!apm) {
    if (error_log) error_log("AudioProcessingFM: AudioProcessing::Create failed");
    return NULL;
  }
  webrtc::AudioProcessing::ChannelLayout layout = channels == 2 ? webrtc::AudioProcessing::kStereo : webrtc::AudioProcessing::kMono;
  int err = apm->Initialize(clock_rate, clock_rate, clock_rate, layout, layout, layout);
  if (err == 0 && mobile) {
    err = apm->echo_control_mobile()->Enable(true);
    if (err == 0) err = apm->echo_control_mobile()->set_routing_mode(webrtc::EchoControlMobile::kSpeakerphone);
  } else if (err == 0) {
    err = apm->echo_cancellation()->Enable(true);
    if (err == 0) err = apm->echo_cancellation()->set_suppression_level(webrtc::EchoCancellation::kHighSuppression);
    if (err == 0) err = apm->echo_cancellation()->enable_metrics(true);
    if (err == 0) err = apm->echo_cancellation()->enable_delay_logging(true);
  }
  if (err != 0) {
    if (error_log) error_log("AudioProcessingFM: could not initialise the echo canceller");
    delete apm;
    return NULL;
  }
  apm_state *s = new apm_state();
  s->alloc = alloc; s->release = release; s->error_log = error_log; s->debug_log = debug_log;
  s->apm = apm;
  s->rate = (int)clock_rate; s->channels = (int)channels; s->mobile = mobile != 0;
  s->frame_samples = clock_rate / 100 * channels;
  return s;
}

API void AudioProcessingFMDestroy(void *state) {
  apm_state *s = (apm_state *)state;
  if (!s) return;
  delete s->apm;
  delete s;
}

API void AudioProcessingFMProcessReverseStream(void *state, const uint8_t *echoData, int echoIndex, int echoLength) {
  apm_state *s = (apm_state *)state;
  if (!s || !echoData || echoLength <= 0) return;
  const int16_t *pcm = (const int16_t *)(echoData + echoIndex);
  s->rev_in.insert(s->rev_in.end(), pcm, pcm + echoLength / 2);
  size_t done = 0;
  for (; done + s->frame_samples <= s->rev_in.size(); done += s->frame_samples) run(s, &s->rev_in[done], true);
  s->rev_in.erase(s->rev_in.begin(), s->rev_in.begin() + done);
}

// Processes whole 10 ms pieces; a length that is not a multiple of 10 ms makes the output lag by the
// remainder (silence is put in front once), so that every call returns exactly inputLength bytes.
API void *AudioProcessingFMProcessStream(void *state, const uint8_t *inputData, int inputIndex, int inputLength, int tailLength) {
  apm_state *s = (apm_state *)state;
  (void)tailLength;
  if (!s || !inputData || inputLength <= 0) return NULL;
  const int16_t *pcm = (const int16_t *)(inputData + inputIndex);
  size_t count = (size_t)inputLength / 2;
  s->cap_in.insert(s->cap_in.end(), pcm, pcm + count);
  size_t done = 0;
  for (; done + s->frame_samples <= s->cap_in.size(); done += s->frame_samples) {
    if (run(s, &s->cap_in[done], false) != 0) {
      s->cap_in.erase(s->cap_in.begin(), s->cap_in.begin() + done + s->frame_samples);
      return NULL;
    }
    s->cap_out.insert(s->cap_out.end(), s->cap_in.begin() + done, s->cap_in.begin() + done + s->frame_samples);
  }
  s->cap_in.erase(s->cap_in.begin(), s->cap_in.begin() + done);
  if (s->cap_out.size() < count) s->cap_out.insert(s->cap_out.begin(), count - s->cap_out.size(), 0);
  uint8_t *out = (uint8_t *)s->alloc(inputLength);
  if (!out) { say(s, "AudioProcessingFM: alloc_callback failed"); return NULL; }
  memcpy(out, &s->cap_out[0], count * 2);
  if (inputLength & 1) out[inputLength - 1] = 0;
  s->cap_out.erase(s->cap_out.begin(), s->cap_out.begin() + count);
  return out;
}

API void AudioProcessingFMGetAecMetrics(void *state, int *metrics) {
  apm_state *s = (apm_state *)state;
  if (!metrics) return;
  memset(metrics, 0, 5 * sizeof(int));
  if (!s || s->mobile) return;
  webrtc::EchoCancellation::Metrics m;
  if (s->apm->echo_cancellation()->GetMetrics(&m) == 0) {
    metrics[0] = m.echo_return_loss.average;
    metrics[1] = m.echo_return_loss_enhancement.average;
  }
  int median = 0, std = 0;
  float poor = 0;
  if (s->apm->echo_cancellation()->GetDelayMetrics(&median, &std, &poor) == 0) {
    metrics[2] = median;
    metrics[3] = std;
    metrics[4] = (int)(poor * 100);
  }
}
