/* Thin native layer over Debian's libyuv (libyuv-dev) with the YuvFM* functions that src/VALMEBEX.IceLink.Yuv/Native.cs declares. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <libyuv.h>

#define API

typedef void *(*fm_alloc_callback)(int size);
typedef void (*fm_release_callback)(void *ptr);
typedef void (*fm_log_callback)(const char *message);

typedef struct {
  fm_alloc_callback alloc;
  fm_release_callback release;
  fm_log_callback error_log, debug_log;
} yuv_state;

static void say(yuv_state *s, const char *msg) {
  if (s->error_log) s->error_log(msg);
}

/* Tightly packed layout of a w x h image in `fourcc` (what libyuv assumes for a sample with stride 0):
   fills row bytes and row counts per plane, returns the plane count, 0 when the format is unknown here. */
static int layout(uint32_t fourcc, int w, int h, int rowbytes[3], int rows[3]) {
  int cw = (w + 1) / 2, ch = (h + 1) / 2;
  switch (CanonicalFourCC(fourcc)) {
  case FOURCC_I420:
    rowbytes[0] = w; rows[0] = h; rowbytes[1] = rowbytes[2] = cw; rows[1] = rows[2] = ch; return 3;
  case FOURCC_NV21:
    rowbytes[0] = w; rows[0] = h; rowbytes[1] = 2 * cw; rows[1] = ch; return 2;
  case FOURCC_ARGB: case FOURCC_ABGR:
    rowbytes[0] = 4 * w; rows[0] = h; return 1;
  case FOURCC_24BG: case FOURCC_RAW:
    rowbytes[0] = 3 * w; rows[0] = h; return 1;
  default:
    return 0;
  }
}

/* One alloc'd buffer holding a tightly packed I420 image of w x h; plane pointers and sizes out. */
static uint8_t *alloc_i420(yuv_state *s, int w, int h, uint8_t *planes[3], int strides[3], uint32_t *dst_length_array) {
  int cw = (w + 1) / 2, ch = (h + 1) / 2, ylen = w * h, clen = cw * ch;
  uint8_t *out = (uint8_t *)s->alloc(ylen + 2 * clen);
  if (!out) { say(s, "YuvFM: alloc_callback failed"); return NULL; }
  planes[0] = out; planes[1] = out + ylen; planes[2] = out + ylen + clen;
  strides[0] = w; strides[1] = strides[2] = cw;
  if (dst_length_array) { dst_length_array[0] = ylen; dst_length_array[1] = dst_length_array[2] = clen; }
  return out;
}

static const uint8_t *plane(void **datas, uint32_t *indexes, int i) { return (const uint8_t *)datas[i] + indexes[i]; }

/* The Y, U and V planes of an I420 source: three planes, or one buffer holding them one after another. */
static int i420_planes(void **datas, uint32_t *strides, uint32_t *indexes, uint32_t count, int h, const uint8_t *p[3], int st[3]) {
  int i;
  if (count == 1) {
    st[0] = (int)strides[0]; st[1] = st[2] = (st[0] + 1) / 2;
    p[0] = plane(datas, indexes, 0); p[1] = p[0] + (size_t)st[0] * h; p[2] = p[1] + (size_t)st[1] * ((h + 1) / 2);
    return 1;
  }
  if (count < 3) return 0;
  for (i = 0; i < 3; i++) { p[i] = plane(datas, indexes, i); st[i] = (int)strides[i]; }
  return 1;
}

API void *YuvFMCreate(fm_alloc_callback alloc, fm_release_callback release, fm_log_callback error_log, fm_log_callback debug_log) {
  yuv_state *s = (yuv_state *)calloc(1, sizeof *s);
  if (!s) return NULL;
  s->alloc = alloc; s->release = release; s->error_log = error_log; s->debug_log = debug_log;
  return s;
}

API void *YuvFMDestroy(void *state) {
  free(state);
  return NULL;
}

API void *YuvFMConvertToi420(void *state, uint32_t width, uint32_t height, uint32_t rotate, void **plane_datas,
                             uint32_t *plane_strides, uint32_t *plane_indexes, uint32_t *plane_lengths, uint32_t plane_count,
                             uint32_t *dst_length_array, uint32_t fourcc) {
  yuv_state *s = (yuv_state *)state;
  int w = (int)width, h = (int)height, ow, oh, n, i, r, rowbytes[3], rows[3], strides[3];
  uint8_t *tmp = NULL, *out, *dst[3];
  const uint8_t *sample;
  size_t size = 0;
  if (!s || !plane_datas || plane_count < 1 || w <= 0 || h <= 0) return NULL;
  n = layout(fourcc, w, h, rowbytes, rows);
  /* ConvertToI420 takes one sample with natural strides: gather/repack the planes unless they already are one. */
  for (i = 0; i < n; i++) size += (size_t)rowbytes[i] * rows[i];
  if (n == 0 && plane_count > 1) {
    for (i = 0; i < (int)plane_count; i++) size += plane_lengths[i];
    tmp = (uint8_t *)malloc(size);
    if (!tmp) return NULL;
    for (i = 0, r = 0; i < (int)plane_count; r += plane_lengths[i], i++) memcpy(tmp + r, plane(plane_datas, plane_indexes, i), plane_lengths[i]);
    sample = tmp;
  } else if (n > 0 && (plane_count > 1 || plane_strides[0] != (uint32_t)rowbytes[0])) {
    uint8_t *p;
    if ((int)plane_count < n) { say(s, "YuvFM: too few planes for the source format"); return NULL; }
    p = tmp = (uint8_t *)malloc(size);
    if (!tmp) return NULL;
    if (plane_count == 1) { /* one buffer, planes follow each other with the same stride ratio */
      const uint8_t *src = plane(plane_datas, plane_indexes, 0);
      for (i = 0; i < n; i++)
        for (r = 0; r < rows[i]; r++, p += rowbytes[i], src += plane_strides[0] * rowbytes[i] / rowbytes[0]) memcpy(p, src, rowbytes[i]);
    } else {
      for (i = 0; i < n; i++)
        for (r = 0; r < rows[i]; r++, p += rowbytes[i]) memcpy(p, plane(plane_datas, plane_indexes, i) + (size_t)r * plane_strides[i], rowbytes[i]);
    }
    sample = tmp;
  } else {
    sample = plane(plane_datas, plane_indexes, 0);
    if (n == 0) size = plane_lengths[0];
  }
  ow = (rotate == kRotate90 || rotate == kRotate270) ? h : w;
  oh = (rotate == kRotate90 || rotate == kRotate270) ? w : h;
  out = alloc_i420(s, ow, oh, dst, strides, dst_length_array);
  if (out && ConvertToI420(sample, size, dst[0], strides[0], dst[1], strides[1], dst[2], strides[2], 0, 0, w, h, w, h,
                           (enum RotationMode)rotate, fourcc) != 0) {
    say(s, "YuvFM: ConvertToI420 failed (unsupported fourcc or rotation?)");
    if (s->release) s->release(out);
    out = NULL;
  }
  free(tmp);
  return out;
}

API void *YuvFMI420Rotate(void *state, uint32_t width, uint32_t height, uint32_t rotate, void **plane_datas,
                          uint32_t *plane_strides, uint32_t *plane_indexes, uint32_t *plane_lengths, uint32_t plane_count,
                          uint32_t *dst_length_array) {
  yuv_state *s = (yuv_state *)state;
  int w = (int)width, h = (int)height, swap = rotate == kRotate90 || rotate == kRotate270, strides[3], st[3];
  uint8_t *out, *dst[3];
  const uint8_t *src[3];
  (void)plane_lengths;
  if (!s || !plane_datas || w <= 0 || h <= 0 || !i420_planes(plane_datas, plane_strides, plane_indexes, plane_count, h, src, st)) return NULL;
  out = alloc_i420(s, swap ? h : w, swap ? w : h, dst, strides, dst_length_array);
  if (out && I420Rotate(src[0], st[0], src[1], st[1], src[2], st[2], dst[0], strides[0], dst[1], strides[1], dst[2],
                        strides[2], w, h, (enum RotationMode)rotate) != 0) {
    say(s, "YuvFM: I420Rotate failed");
    if (s->release) s->release(out);
    out = NULL;
  }
  return out;
}

API void *YuvFMConvertFromI420(void *state, uint32_t width, uint32_t height, void **plane_datas, uint32_t *plane_strides,
                               uint32_t *plane_indexes, uint32_t *plane_lengths, uint32_t plane_count,
                               uint32_t *dst_length_array, uint32_t fourcc) {
  yuv_state *s = (yuv_state *)state;
  int w = (int)width, h = (int)height, n, i, rowbytes[3], rows[3], st[3];
  size_t size = 0;
  uint8_t *out;
  const uint8_t *src[3];
  (void)plane_lengths;
  if (!s || !plane_datas || w <= 0 || h <= 0 || !i420_planes(plane_datas, plane_strides, plane_indexes, plane_count, h, src, st)) return NULL;
  n = layout(fourcc, w, h, rowbytes, rows);
  if (n == 0) { say(s, "YuvFM: ConvertFromI420 to an unsupported fourcc"); return NULL; }
  for (i = 0; i < n; i++) size += (size_t)rowbytes[i] * rows[i];
  out = (uint8_t *)s->alloc((int)size);
  if (!out) { say(s, "YuvFM: alloc_callback failed"); return NULL; }
  if (ConvertFromI420(src[0], st[0], src[1], st[1], src[2], st[2], out, 0, w, h, fourcc) != 0) {
    say(s, "YuvFM: ConvertFromI420 failed");
    if (s->release) s->release(out);
    return NULL;
  }
  if (dst_length_array) { dst_length_array[0] = (uint32_t)size; dst_length_array[1] = dst_length_array[2] = 0; }
  return out;
}

API void *YuvFMScalei420(void *state, uint32_t width, uint32_t height, uint32_t width_scaled, uint32_t height_scaled,
                         uint32_t filter_mode, void **plane_datas, uint32_t *plane_strides, uint32_t *plane_indexes,
                         uint32_t *plane_lengths, uint32_t plane_count, uint32_t *dst_length_array) {
  yuv_state *s = (yuv_state *)state;
  int w = (int)width, h = (int)height, ow = (int)width_scaled, oh = (int)height_scaled, strides[3], st[3];
  uint8_t *out, *dst[3];
  const uint8_t *src[3];
  (void)plane_lengths;
  if (!s || !plane_datas || w <= 0 || h <= 0 || ow <= 0 || oh <= 0 || !i420_planes(plane_datas, plane_strides, plane_indexes, plane_count, h, src, st)) return NULL;
  out = alloc_i420(s, ow, oh, dst, strides, dst_length_array);
  if (out && I420Scale(src[0], st[0], src[1], st[1], src[2], st[2], w, h, dst[0], strides[0], dst[1], strides[1],
                       dst[2], strides[2], ow, oh, (enum FilterMode)(filter_mode > kFilterBox ? kFilterBox : filter_mode)) != 0) {
    say(s, "YuvFM: I420Scale failed");
    if (s->release) s->release(out);
    out = NULL;
  }
  return out;
}
