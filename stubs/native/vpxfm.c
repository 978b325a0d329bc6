/* Thin native layer over Debian's libvpx (libvpx-dev) with the VpxFM* functions that src/VALMEBEX.IceLink.Vpx/Native.cs declares. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <vpx/vpx_encoder.h>
#include <vpx/vpx_decoder.h>
#include <vpx/vp8cx.h>
#include <vpx/vp8dx.h>

#define API

typedef void *(*fm_alloc_callback)(int size);
typedef void (*fm_release_callback)(void *ptr);
typedef void (*fm_log_callback)(const char *message);

/* Mirrors the C# NativeEncoderConfig (sequential, all int32). */
typedef struct {
  int32_t BitDepth, InputBitDepth, LagInFrames, Threads, DropFrameThreshold, ResizeAllowed,
      ScaledWidth, ScaledHeight, ResizeUpThreshold, ResizeDownThreshold, MinQuantizer, MaxQuantizer,
      UndershootPercentage, OvershootPercentage, Profile, ErrorResilient, TimebaseNumerator,
      TimebaseDenominator, Usage, EndUsage, BufferSize, BufferInitialSize, BufferOptimalSize, Cpu,
      KeyframeMode, KeyframeMinDistance, KeyframeMaxDistance, SpatialLayers;
  int32_t SpatialEnableAutoAltRef[5], SpatialTargetBitrate[5];
  int32_t TemporalLayers, TemporalLayerMode, TemporalPeriodicity;
  int32_t TemporalTargetBitrate[5], TemporalRateDecimator[5], TemporalPattern[16], LayerTargetBitrate[12];
} VpxFMEncoderConfig;

_Static_assert(VPX_SS_MAX_LAYERS == 5 && VPX_TS_MAX_LAYERS == 5 && VPX_TS_MAX_PERIODICITY == 16 && VPX_MAX_LAYERS == 12,
               "VpxFMEncoderConfig array sizes must match libvpx");
_Static_assert(sizeof(VpxFMEncoderConfig) == (28 + 10 + 3 + 10 + 16 + 12) * 4, "VpxFMEncoderConfig layout");

typedef struct {
  fm_alloc_callback alloc;
  fm_release_callback release;
  fm_log_callback error_log, debug_log;
} callbacks;

typedef struct {
  callbacks cb;
  vpx_codec_ctx_t codec;
  int initialised, vp9, width, height, bitrate, force_kf, have_config;
  int64_t pts;
  VpxFMEncoderConfig config;
} encoder;

typedef struct {
  callbacks cb;
  vpx_codec_ctx_t codec;
  int initialised, vp9, have_kf, needs_kf;
} decoder;

static void say(fm_log_callback log, const char *msg) {
  if (log) log(msg);
}

static void codec_error(const callbacks *cb, vpx_codec_ctx_t *codec, const char *what) {
  const char *detail = vpx_codec_error_detail(codec);
  char msg[512];
  snprintf(msg, sizeof msg, "%s: %s%s%s", what, vpx_codec_error(codec), detail ? " - " : "", detail ? detail : "");
  if (cb->error_log) cb->error_log(msg);
}

/* ---------------------------------------------------------------- encoder */

static void default_config(VpxFMEncoderConfig *c) {
  memset(c, 0, sizeof *c);
  c->BitDepth = 8; c->InputBitDepth = 8; c->Threads = 1;
  c->MinQuantizer = 2; c->MaxQuantizer = 56; c->UndershootPercentage = 100; c->OvershootPercentage = 15;
  c->ErrorResilient = VPX_ERROR_RESILIENT_DEFAULT; c->TimebaseNumerator = 1; c->TimebaseDenominator = 1000;
  c->EndUsage = VPX_CBR; c->BufferSize = 1000; c->BufferInitialSize = 500; c->BufferOptimalSize = 600;
  c->Cpu = -6; c->KeyframeMode = VPX_KF_AUTO; c->KeyframeMaxDistance = 3000;
  c->SpatialLayers = 1; c->TemporalLayers = 1;
}

static vpx_codec_iface_t *enc_iface(const encoder *e) { return e->vp9 ? vpx_codec_vp9_cx() : vpx_codec_vp8_cx(); }

/* libvpx defaults, then the stored config (0 in optional fields keeps libvpx's default), size and bitrate. */
static int fill_cfg(encoder *e, vpx_codec_enc_cfg_t *cfg) {
  const VpxFMEncoderConfig *c = &e->config;
  int i;
  if (vpx_codec_enc_config_default(enc_iface(e), cfg, 0) != VPX_CODEC_OK) return -1;
  cfg->g_w = e->width; cfg->g_h = e->height;
  cfg->rc_target_bitrate = e->bitrate;
  cfg->g_bit_depth = VPX_BITS_8; /* 8-bit I420 input only */
  cfg->g_input_bit_depth = 8;
  cfg->g_usage = c->Usage;
  if (c->Threads > 0) cfg->g_threads = c->Threads;
  cfg->g_profile = c->Profile;
  if (c->TimebaseNumerator > 0 && c->TimebaseDenominator > 0) {
    cfg->g_timebase.num = c->TimebaseNumerator;
    cfg->g_timebase.den = c->TimebaseDenominator;
  }
  cfg->g_error_resilient = c->ErrorResilient;
  cfg->g_pass = VPX_RC_ONE_PASS;
  cfg->g_lag_in_frames = c->LagInFrames;
  cfg->rc_dropframe_thresh = c->DropFrameThreshold;
  cfg->rc_resize_allowed = c->ResizeAllowed;
  if (c->ScaledWidth > 0) cfg->rc_scaled_width = c->ScaledWidth;
  if (c->ScaledHeight > 0) cfg->rc_scaled_height = c->ScaledHeight;
  if (c->ResizeUpThreshold > 0) cfg->rc_resize_up_thresh = c->ResizeUpThreshold;
  if (c->ResizeDownThreshold > 0) cfg->rc_resize_down_thresh = c->ResizeDownThreshold;
  cfg->rc_end_usage = (enum vpx_rc_mode)c->EndUsage;
  if (c->MaxQuantizer > 0) { cfg->rc_min_quantizer = c->MinQuantizer; cfg->rc_max_quantizer = c->MaxQuantizer; }
  cfg->rc_undershoot_pct = c->UndershootPercentage;
  cfg->rc_overshoot_pct = c->OvershootPercentage;
  if (c->BufferSize > 0) cfg->rc_buf_sz = c->BufferSize;
  if (c->BufferInitialSize > 0) cfg->rc_buf_initial_sz = c->BufferInitialSize;
  if (c->BufferOptimalSize > 0) cfg->rc_buf_optimal_sz = c->BufferOptimalSize;
  cfg->kf_mode = (enum vpx_kf_mode)c->KeyframeMode;
  cfg->kf_min_dist = c->KeyframeMinDistance;
  if (c->KeyframeMaxDistance > 0) cfg->kf_max_dist = c->KeyframeMaxDistance;
  if (c->SpatialLayers > 0) cfg->ss_number_layers = c->SpatialLayers;
  for (i = 0; i < VPX_SS_MAX_LAYERS; i++) {
    if (c->SpatialEnableAutoAltRef[i]) cfg->ss_enable_auto_alt_ref[i] = c->SpatialEnableAutoAltRef[i];
    if (c->SpatialTargetBitrate[i]) cfg->ss_target_bitrate[i] = c->SpatialTargetBitrate[i];
  }
  if (c->TemporalLayers > 0) cfg->ts_number_layers = c->TemporalLayers;
  cfg->temporal_layering_mode = c->TemporalLayerMode;
  if (c->TemporalPeriodicity > 0) cfg->ts_periodicity = c->TemporalPeriodicity;
  for (i = 0; i < VPX_TS_MAX_LAYERS; i++) {
    if (c->TemporalTargetBitrate[i]) cfg->ts_target_bitrate[i] = c->TemporalTargetBitrate[i];
    if (c->TemporalRateDecimator[i]) cfg->ts_rate_decimator[i] = c->TemporalRateDecimator[i];
  }
  for (i = 0; i < VPX_TS_MAX_PERIODICITY; i++)
    if (c->TemporalPattern[i]) cfg->ts_layer_id[i] = c->TemporalPattern[i];
  for (i = 0; i < VPX_MAX_LAYERS; i++)
    if (c->LayerTargetBitrate[i]) cfg->layer_target_bitrate[i] = c->LayerTargetBitrate[i];
  return 0;
}

static int cpu_used(const encoder *e) { return e->have_config ? e->config.Cpu : (e->vp9 ? 7 : -6); }

static void enc_close(encoder *e) {
  if (e->initialised) vpx_codec_destroy(&e->codec);
  e->initialised = 0;
}

static int enc_open(encoder *e) {
  vpx_codec_enc_cfg_t cfg;
  enc_close(e);
  if (fill_cfg(e, &cfg)) { say(e->cb.error_log, "VpxFM: no default encoder config"); return -1; }
  if (vpx_codec_enc_init(&e->codec, enc_iface(e), &cfg, 0) != VPX_CODEC_OK) {
    codec_error(&e->cb, &e->codec, "VpxFM: encoder init failed");
    return -1;
  }
  e->initialised = 1;
  vpx_codec_control(&e->codec, VP8E_SET_CPUUSED, cpu_used(e));
  if (e->vp9 && (cfg.ss_number_layers > 1 || cfg.ts_number_layers > 1)) vpx_codec_control(&e->codec, VP9E_SET_SVC, 1);
  e->pts = 0;
  return 0;
}

/* Applies the stored config/bitrate to a running encoder; if libvpx refuses, reopen on the next encode. */
static int enc_update(encoder *e) {
  vpx_codec_enc_cfg_t cfg;
  if (!e->initialised) return 0;
  if (fill_cfg(e, &cfg) == 0 && vpx_codec_enc_config_set(&e->codec, &cfg) == VPX_CODEC_OK) {
    vpx_codec_control(&e->codec, VP8E_SET_CPUUSED, cpu_used(e));
    return 0;
  }
  codec_error(&e->cb, &e->codec, "VpxFM: live config change refused, reinitialising");
  enc_close(e);
  return 0;
}

API void *VpxFMEncoderCreate(fm_alloc_callback alloc, fm_release_callback release, fm_log_callback error_log, fm_log_callback debug_log) {
  encoder *e = (encoder *)calloc(1, sizeof *e);
  if (!e) return NULL;
  e->cb.alloc = alloc; e->cb.release = release; e->cb.error_log = error_log; e->cb.debug_log = debug_log;
  e->bitrate = 1000;
  default_config(&e->config);
  return e;
}

API void VpxFMEncoderDestroy(void *state) {
  encoder *e = (encoder *)state;
  if (!e) return;
  enc_close(e);
  free(e);
}

API void VpxFMEncoderSetVP9(void *state, int setVP9) {
  encoder *e = (encoder *)state;
  if (!e || e->vp9 == (setVP9 != 0)) return;
  enc_close(e);
  e->vp9 = setVP9 != 0;
}

API int VpxFMEncoderSetConfig(void *state, const VpxFMEncoderConfig *config) {
  encoder *e = (encoder *)state;
  if (!e || !config) return -1;
  e->config = *config;
  e->have_config = 1;
  if (config->BitDepth != 8 || config->InputBitDepth != 8)
    say(e->cb.error_log, "VpxFM: only 8-bit I420 is supported, encoding 8-bit");
  return enc_update(e);
}

API int VpxFMEncoderGetBitrate(void *state) { return state ? ((encoder *)state)->bitrate : 0; }

API int VpxFMEncoderSetBitrate(void *state, int kbps) {
  encoder *e = (encoder *)state;
  if (!e || kbps <= 0) return -1;
  e->bitrate = kbps;
  return enc_update(e);
}

API int VpxFMEncoderGetForceKeyFrame(void *state) { return state ? ((encoder *)state)->force_kf : 0; }

API void VpxFMEncoderSetForceKeyFrame(void *state, int force_key_frame) {
  if (state) ((encoder *)state)->force_kf = force_key_frame != 0;
}

API void *VpxFMEncoderEncodei420(void *state, int width, int height, void **plane_datas, int *plane_strides,
                                 int *plane_indexes, int *plane_lengths, int *encoded_length) {
  encoder *e = (encoder *)state;
  vpx_image_t img;
  vpx_codec_iter_t iter = NULL;
  const vpx_codec_cx_pkt_t *pkt;
  vpx_enc_frame_flags_t flags = 0;
  const VpxFMEncoderConfig *c;
  size_t total = 0;
  uint8_t *out, *p;
  int i, duration;
  (void)plane_lengths;
  if (encoded_length) encoded_length[0] = 0;
  if (!e || width <= 0 || height <= 0 || !plane_datas) return NULL;
  c = &e->config;
  if (!e->initialised || width != e->width || height != e->height) {
    e->width = width; e->height = height;
    if (enc_open(e)) return NULL;
  }
  vpx_img_wrap(&img, VPX_IMG_FMT_I420, width, height, 1, (unsigned char *)plane_datas[0]);
  for (i = 0; i < 3; i++) {
    img.planes[i] = (unsigned char *)plane_datas[i] + plane_indexes[i];
    img.stride[i] = plane_strides[i];
  }
  if (e->force_kf) { flags |= VPX_EFLAG_FORCE_KF; e->force_kf = 0; }
  /* pts counts frames at a nominal 30 fps in the configured timebase (1/1000 -> 33 per frame). */
  duration = c->TimebaseNumerator > 0 && c->TimebaseDenominator > 0 ? c->TimebaseDenominator / (c->TimebaseNumerator * 30) : 1;
  if (duration < 1) duration = 1;
  if (vpx_codec_encode(&e->codec, &img, e->pts, duration, flags, VPX_DL_REALTIME) != VPX_CODEC_OK) {
    codec_error(&e->cb, &e->codec, "VpxFM: encode failed");
    return NULL;
  }
  e->pts += duration;
  /* First pass sums the sizes, second copies; the iterator cannot be rewound, so keep the packets' pointers. */
  {
    const vpx_codec_cx_pkt_t *pkts[16];
    int n = 0;
    while ((pkt = vpx_codec_get_cx_data(&e->codec, &iter)) != NULL)
      if (pkt->kind == VPX_CODEC_CX_FRAME_PKT && n < 16) { pkts[n++] = pkt; total += pkt->data.frame.sz; }
    if (total == 0) return NULL;
    out = p = (uint8_t *)e->cb.alloc((int)total);
    if (!out) { say(e->cb.error_log, "VpxFM: alloc_callback failed"); return NULL; }
    for (i = 0; i < n; i++) { memcpy(p, pkts[i]->data.frame.buf, pkts[i]->data.frame.sz); p += pkts[i]->data.frame.sz; }
  }
  if (encoded_length) encoded_length[0] = (int)total;
  return out;
}

/* ---------------------------------------------------------------- decoder */

API void *VpxFMDecoderCreate(fm_alloc_callback alloc, fm_release_callback release, fm_log_callback error_log, fm_log_callback debug_log) {
  decoder *d = (decoder *)calloc(1, sizeof *d);
  if (!d) return NULL;
  d->cb.alloc = alloc; d->cb.release = release; d->cb.error_log = error_log; d->cb.debug_log = debug_log;
  d->needs_kf = 1;
  return d;
}

static void dec_close(decoder *d) {
  if (d->initialised) vpx_codec_destroy(&d->codec);
  d->initialised = 0;
  d->have_kf = 0;
}

API void VpxFMDecoderDestroy(void *state) {
  decoder *d = (decoder *)state;
  if (!d) return;
  dec_close(d);
  free(d);
}

API void VpxFMDecoderSetVP9(void *state, int setVP9) {
  decoder *d = (decoder *)state;
  if (!d || d->vp9 == (setVP9 != 0)) return;
  dec_close(d);
  d->vp9 = setVP9 != 0;
  d->needs_kf = 1;
}

API int VpxFMDecoderGetNeedsKeyFrame(void *state) { return state ? ((decoder *)state)->needs_kf : 0; }

API void VpxFMDecoderSetNeedsKeyFrame(void *state, int needs_key_frame) {
  if (state) ((decoder *)state)->needs_kf = needs_key_frame != 0;
}

API void *VpxFMDecoderDecode(void *state, const uint8_t *encoded_data, int encoded_length, int *width, int *height,
                             int *plane_strides, int *plane_indexes, int *plane_lengths, int *plane_count) {
  decoder *d = (decoder *)state;
  vpx_codec_iface_t *iface;
  vpx_codec_stream_info_t si;
  vpx_codec_iter_t iter = NULL;
  vpx_image_t *img, *last = NULL;
  int w, h, cw, ch, i, row, lens[3], strides[3];
  uint8_t *out, *p;
  if (!d || !encoded_data || encoded_length <= 0) return NULL;
  iface = d->vp9 ? vpx_codec_vp9_dx() : vpx_codec_vp8_dx();
  memset(&si, 0, sizeof si);
  si.sz = sizeof si;
  vpx_codec_peek_stream_info(iface, encoded_data, (unsigned int)encoded_length, &si);
  if (!d->have_kf && !si.is_kf) {
    d->needs_kf = 1;
    say(d->cb.debug_log, "VpxFM: dropping a delta frame while waiting for a key frame");
    return NULL;
  }
  if (!d->initialised) {
    vpx_codec_dec_cfg_t cfg = {1, 0, 0};
    if (vpx_codec_dec_init(&d->codec, iface, &cfg, 0) != VPX_CODEC_OK) {
      codec_error(&d->cb, &d->codec, "VpxFM: decoder init failed");
      return NULL;
    }
    d->initialised = 1;
  }
  if (vpx_codec_decode(&d->codec, encoded_data, (unsigned int)encoded_length, NULL, 0) != VPX_CODEC_OK) {
    codec_error(&d->cb, &d->codec, "VpxFM: decode failed");
    d->have_kf = 0;
    d->needs_kf = 1;
    return NULL;
  }
  if (si.is_kf) { d->have_kf = 1; d->needs_kf = 0; }
  while ((img = vpx_codec_get_frame(&d->codec, &iter)) != NULL) last = img;
  if (!last) return NULL;
  if (last->fmt != VPX_IMG_FMT_I420) {
    say(d->cb.error_log, "VpxFM: decoded image is not 8-bit 4:2:0");
    return NULL;
  }
  w = (int)last->d_w; h = (int)last->d_h;
  cw = (w + 1) / 2; ch = (h + 1) / 2;
  strides[0] = w; strides[1] = strides[2] = cw;
  lens[0] = w * h; lens[1] = lens[2] = cw * ch;
  out = p = (uint8_t *)d->cb.alloc(lens[0] + lens[1] + lens[2]);
  if (!out) { say(d->cb.error_log, "VpxFM: alloc_callback failed"); return NULL; }
  for (i = 0; i < 3; i++) {
    for (row = 0; row < (i ? ch : h); row++)
      memcpy(p + row * strides[i], last->planes[i] + row * last->stride[i], strides[i]);
    p += lens[i];
  }
  if (width) width[0] = w;
  if (height) height[0] = h;
  for (i = 0; i < 3; i++) {
    if (plane_strides) plane_strides[i] = strides[i];
    if (plane_indexes) plane_indexes[i] = i == 0 ? 0 : i == 1 ? lens[0] : lens[0] + lens[1];
    if (plane_lengths) plane_lengths[i] = lens[i];
  }
  if (plane_count) plane_count[0] = 3;
  return out;
}
