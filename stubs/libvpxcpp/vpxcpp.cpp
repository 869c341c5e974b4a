/*
 * Stands in for the native libvpxcpp.dylib that Common.Client.Mac.VpxCppMethods binds: a VP8
 * encoder that takes BGRA pixels, a VP8 decoder that hands out BGRA pictures, and a writer of
 * VP8 frames into a WebM file. Built over libvpx (Debian's libvpx-dev); the WebM file is written
 * here, as Debian's libwebm holds no muxer.
 * Each `bool` of the P/Invoke side is marshaled as a 4-byte BOOL, hence int32_t here.
 */
#include <cstdint>
#include <cstdio>
#include <cstring>
#include <string>
#include <vector>
#include <vpx/vpx_encoder.h>
#include <vpx/vpx_decoder.h>
#include <vpx/vp8cx.h>
#include <vpx/vp8dx.h>

#define EXPORT extern "C" __attribute__((visibility("default")))

typedef void (*OnEncodeCallback)(const uint8_t *data, int32_t length, int32_t isKeyFrame, int64_t timestamp);

static inline uint8_t clip(int v)
{
    return (uint8_t)(v < 0 ? 0 : (v > 255 ? 255 : v));
}

/* Scales a BGRA picture by averaging the source pixels each target pixel covers. */
static void scaleBgra(const uint8_t *src, int sw, int sh, uint8_t *dst, int dw, int dh)
{
    for (int dy = 0; dy < dh; dy++)
    {
        int y0 = (int)((int64_t)dy * sh / dh), y1 = (int)((int64_t)(dy + 1) * sh / dh);
        if (y1 <= y0) y1 = y0 + 1;
        for (int dx = 0; dx < dw; dx++)
        {
            int x0 = (int)((int64_t)dx * sw / dw), x1 = (int)((int64_t)(dx + 1) * sw / dw);
            if (x1 <= x0) x1 = x0 + 1;
            unsigned sum[4] = { 0, 0, 0, 0 };
            for (int y = y0; y < y1; y++)
            {
                const uint8_t *p = src + ((size_t)y * sw + x0) * 4;
                for (int x = x0; x < x1; x++, p += 4)
                {
                    sum[0] += p[0]; sum[1] += p[1]; sum[2] += p[2]; sum[3] += p[3];
                }
            }
            unsigned n = (unsigned)((y1 - y0) * (x1 - x0));
            uint8_t *q = dst + ((size_t)dy * dw + dx) * 4;
            for (int c = 0; c < 4; c++) q[c] = (uint8_t)((sum[c] + n / 2) / n);
        }
    }
}

/* BGRA to I420, BT.601 studio range; chroma is the average of each 2x2 block. */
static void bgraToI420(const uint8_t *src, int w, int h, vpx_image_t *img)
{
    for (int y = 0; y < h; y++)
    {
        const uint8_t *p = src + (size_t)y * w * 4;
        uint8_t *Y = img->planes[VPX_PLANE_Y] + (size_t)y * img->stride[VPX_PLANE_Y];
        for (int x = 0; x < w; x++, p += 4)
            Y[x] = (uint8_t)(((66 * p[2] + 129 * p[1] + 25 * p[0] + 128) >> 8) + 16);
    }
    for (int y = 0; y < h; y += 2)
    {
        uint8_t *U = img->planes[VPX_PLANE_U] + (size_t)(y / 2) * img->stride[VPX_PLANE_U];
        uint8_t *V = img->planes[VPX_PLANE_V] + (size_t)(y / 2) * img->stride[VPX_PLANE_V];
        for (int x = 0; x < w; x += 2)
        {
            int r = 0, g = 0, b = 0, n = 0;
            for (int yy = y; yy < y + 2 && yy < h; yy++)
                for (int xx = x; xx < x + 2 && xx < w; xx++, n++)
                {
                    const uint8_t *p = src + ((size_t)yy * w + xx) * 4;
                    b += p[0]; g += p[1]; r += p[2];
                }
            r /= n; g /= n; b /= n;
            U[x / 2] = (uint8_t)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
            V[x / 2] = (uint8_t)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
        }
    }
}

/* ---------------------------------------------------------------- encoder */

struct Encoder
{
    vpx_codec_ctx_t codec;
    vpx_image_t *image;
    OnEncodeCallback onEncode;
    int width, height;
    int64_t pts;
    std::vector<uint8_t> scaled;
};

EXPORT void *EncoderCreate(int32_t width, int32_t height, int32_t bps, int32_t fps, OnEncodeCallback onEncode)
{
    if (width <= 0 || height <= 0)
        return nullptr;
    vpx_codec_enc_cfg_t cfg;
    if (vpx_codec_enc_config_default(vpx_codec_vp8_cx(), &cfg, 0) != VPX_CODEC_OK)
        return nullptr;
    cfg.g_w = (unsigned)width;
    cfg.g_h = (unsigned)height;
    cfg.g_timebase.num = 1;
    cfg.g_timebase.den = fps > 0 ? fps : 30;
    cfg.rc_target_bitrate = bps > 1000 ? (unsigned)(bps / 1000) : 1;
    cfg.g_pass = VPX_RC_ONE_PASS;
    cfg.g_lag_in_frames = 0;
    cfg.g_error_resilient = VPX_ERROR_RESILIENT_DEFAULT;
    cfg.g_threads = 2;
    cfg.rc_end_usage = VPX_CBR;
    cfg.rc_dropframe_thresh = 0;
    cfg.rc_min_quantizer = 2;
    cfg.rc_max_quantizer = 56;
    cfg.rc_undershoot_pct = 100;
    cfg.rc_overshoot_pct = 15;
    cfg.rc_buf_initial_sz = 500;
    cfg.rc_buf_optimal_sz = 600;
    cfg.rc_buf_sz = 1000;
    cfg.kf_mode = VPX_KF_AUTO;
    cfg.kf_max_dist = 3000;

    Encoder *enc = new Encoder();
    if (vpx_codec_enc_init(&enc->codec, vpx_codec_vp8_cx(), &cfg, 0) != VPX_CODEC_OK)
    {
        delete enc;
        return nullptr;
    }
    vpx_codec_control(&enc->codec, VP8E_SET_CPUUSED, -6);
    vpx_codec_control(&enc->codec, VP8E_SET_SCREEN_CONTENT_MODE, 1);
    vpx_codec_control(&enc->codec, VP8E_SET_STATIC_THRESHOLD, 1);
    enc->image = vpx_img_alloc(nullptr, VPX_IMG_FMT_I420, (unsigned)width, (unsigned)height, 16);
    enc->onEncode = onEncode;
    enc->width = width;
    enc->height = height;
    enc->pts = 0;
    return enc;
}

/* Returns 0 once the frame is encoded and its output handed to the callback, -1 otherwise. */
EXPORT int32_t EncoderEncode(void *encoder, const uint8_t *screenshot, int32_t width, int32_t height, int64_t timestamp, int32_t forceNextKeyFrame)
{
    Encoder *enc = (Encoder *)encoder;
    if (enc == nullptr || screenshot == nullptr || width <= 0 || height <= 0)
        return -1;
    const uint8_t *pixels = screenshot;
    if (width != enc->width || height != enc->height)
    {
        enc->scaled.resize((size_t)enc->width * enc->height * 4);
        scaleBgra(screenshot, width, height, enc->scaled.data(), enc->width, enc->height);
        pixels = enc->scaled.data();
    }
    bgraToI420(pixels, enc->width, enc->height, enc->image);

    vpx_enc_frame_flags_t flags = forceNextKeyFrame ? VPX_EFLAG_FORCE_KF : 0;
    if (vpx_codec_encode(&enc->codec, enc->image, enc->pts++, 1, flags, VPX_DL_REALTIME) != VPX_CODEC_OK)
        return -1;
    vpx_codec_iter_t iter = nullptr;
    const vpx_codec_cx_pkt_t *pkt;
    while ((pkt = vpx_codec_get_cx_data(&enc->codec, &iter)) != nullptr)
    {
        if (pkt->kind == VPX_CODEC_CX_FRAME_PKT && enc->onEncode != nullptr)
            enc->onEncode((const uint8_t *)pkt->data.frame.buf, (int32_t)pkt->data.frame.sz,
                          (pkt->data.frame.flags & VPX_FRAME_IS_KEY) ? 1 : 0, timestamp);
    }
    return 0;
}

EXPORT void EncoderDestroy(void *encoder)
{
    Encoder *enc = (Encoder *)encoder;
    if (enc == nullptr)
        return;
    vpx_codec_destroy(&enc->codec);
    vpx_img_free(enc->image);
    delete enc;
}

/* ---------------------------------------------------------------- decoder */

struct Decoder
{
    vpx_codec_ctx_t codec;
    vpx_codec_iter_t iter;
    std::vector<uint8_t> bgra;
};

EXPORT void *DecoderCreate()
{
    Decoder *dec = new Decoder();
    vpx_codec_dec_cfg_t cfg = { 2, 0, 0 };
    if (vpx_codec_dec_init(&dec->codec, vpx_codec_vp8_dx(), &cfg, 0) != VPX_CODEC_OK)
    {
        delete dec;
        return nullptr;
    }
    dec->iter = nullptr;
    return dec;
}

EXPORT int32_t DecoderDecode(void *decoder, const uint8_t *frame, int32_t length)
{
    Decoder *dec = (Decoder *)decoder;
    if (dec == nullptr || frame == nullptr || length <= 0)
        return 0;
    dec->iter = nullptr;
    return vpx_codec_decode(&dec->codec, frame, (unsigned)length, nullptr, 0) == VPX_CODEC_OK ? 1 : 0;
}

/* Hands out the next decoded picture as BGRA (width * 4 bytes a row), valid until the next call. */
EXPORT void *DecoderDecodeNext(void *decoder, int32_t *width, int32_t *height)
{
    Decoder *dec = (Decoder *)decoder;
    *width = 0;
    *height = 0;
    if (dec == nullptr)
        return nullptr;
    vpx_image_t *img = vpx_codec_get_frame(&dec->codec, &dec->iter);
    if (img == nullptr)
        return nullptr;
    int w = (int)img->d_w, h = (int)img->d_h;
    dec->bgra.resize((size_t)w * h * 4);
    for (int y = 0; y < h; y++)
    {
        const uint8_t *Y = img->planes[VPX_PLANE_Y] + (size_t)y * img->stride[VPX_PLANE_Y];
        const uint8_t *U = img->planes[VPX_PLANE_U] + (size_t)(y >> img->y_chroma_shift) * img->stride[VPX_PLANE_U];
        const uint8_t *V = img->planes[VPX_PLANE_V] + (size_t)(y >> img->y_chroma_shift) * img->stride[VPX_PLANE_V];
        uint8_t *q = dec->bgra.data() + (size_t)y * w * 4;
        for (int x = 0; x < w; x++, q += 4)
        {
            int c = 298 * (Y[x] - 16), d = U[x >> img->x_chroma_shift] - 128, e = V[x >> img->x_chroma_shift] - 128;
            q[0] = clip((c + 516 * d + 128) >> 8);
            q[1] = clip((c - 100 * d - 208 * e + 128) >> 8);
            q[2] = clip((c + 409 * e + 128) >> 8);
            q[3] = 255;
        }
    }
    *width = w;
    *height = h;
    return dec->bgra.data();
}

EXPORT void DecoderDestroy(void *decoder)
{
    Decoder *dec = (Decoder *)decoder;
    if (dec == nullptr)
        return;
    vpx_codec_destroy(&dec->codec);
    delete dec;
}

/* ---------------------------------------------------------------- WebM writer */

/* EBML element writing into a byte buffer. */
struct Ebml
{
    std::vector<uint8_t> b;

    void id(uint32_t v)
    {
        int n = v > 0xFFFFFF ? 4 : v > 0xFFFF ? 3 : v > 0xFF ? 2 : 1;
        for (int i = n - 1; i >= 0; i--) b.push_back((uint8_t)(v >> (8 * i)));
    }
    void size(uint64_t v, int n = 0)
    {
        if (n == 0)
            for (n = 1; n < 8 && v >= (1ULL << (7 * n)) - 1; n++) {}
        for (int i = n - 1; i >= 0; i--)
            b.push_back((uint8_t)((v >> (8 * i)) | (i == n - 1 ? (0x80 >> (n - 1)) : 0)));
    }
    void uint(uint32_t elementId, uint64_t v)
    {
        int n = 1;
        while (n < 8 && (v >> (8 * n)) != 0) n++;
        id(elementId);
        size((uint64_t)n);
        for (int i = n - 1; i >= 0; i--) b.push_back((uint8_t)(v >> (8 * i)));
    }
    void str(uint32_t elementId, const std::string &s)
    {
        id(elementId);
        size(s.size());
        b.insert(b.end(), s.begin(), s.end());
    }
    void flt(uint32_t elementId, double d)
    {
        uint64_t v;
        memcpy(&v, &d, 8);
        id(elementId);
        size(8);
        for (int i = 7; i >= 0; i--) b.push_back((uint8_t)(v >> (8 * i)));
    }
    void master(uint32_t elementId, const Ebml &child)
    {
        id(elementId);
        size(child.b.size());
        b.insert(b.end(), child.b.begin(), child.b.end());
    }
};

struct WebMWriter
{
    FILE *file;
    long segmentDataPos;   // first byte after the Segment's size
    long durationPos;      // the Duration's 8 data bytes
    long clusterDataPos;   // first byte after the open Cluster's size, or -1
    int64_t clusterTimecode;
    int64_t lastTimecode;
    double frameMs;
};

static void writeBuf(FILE *f, const Ebml &e)
{
    fwrite(e.b.data(), 1, e.b.size(), f);
}

/* Patches the 8-byte size that precedes dataPos with the number of bytes written since. */
static void patchSize(FILE *f, long dataPos)
{
    long end = ftell(f);
    Ebml e;
    e.size((uint64_t)(end - dataPos), 8);
    fseek(f, dataPos - 8, SEEK_SET);
    writeBuf(f, e);
    fseek(f, end, SEEK_SET);
}

EXPORT void *WebMWriterCreate(const char *filePath, int32_t width, int32_t height, int32_t bps, int32_t fps)
{
    (void)bps;
    FILE *f = filePath != nullptr ? fopen(filePath, "wb") : nullptr;
    if (f == nullptr)
        return nullptr;
    WebMWriter *w = new WebMWriter();
    w->file = f;
    w->clusterDataPos = -1;
    w->clusterTimecode = 0;
    w->lastTimecode = 0;
    w->frameMs = fps > 0 ? 1000.0 / fps : 0;

    Ebml header, head;
    head.uint(0x4286, 1);       // EBMLVersion
    head.uint(0x42F7, 1);       // EBMLReadVersion
    head.uint(0x42F2, 4);       // EBMLMaxIDLength
    head.uint(0x42F3, 8);       // EBMLMaxSizeLength
    head.str(0x4282, "webm");   // DocType
    head.uint(0x4287, 4);       // DocTypeVersion
    head.uint(0x4285, 2);       // DocTypeReadVersion
    header.master(0x1A45DFA3, head);
    header.id(0x18538067);      // Segment, size patched on destroy
    header.size(0, 8);
    writeBuf(f, header);
    w->segmentDataPos = ftell(f);

    Ebml info, infoBody;
    infoBody.uint(0x2AD7B1, 1000000);   // TimecodeScale: 1 ms
    infoBody.str(0x4D80, "libvpxcpp");  // MuxingApp
    infoBody.str(0x5741, "libvpxcpp");  // WritingApp
    size_t durationOffset = infoBody.b.size() + 3;
    infoBody.flt(0x4489, 0);            // Duration, patched on destroy
    info.master(0x1549A966, infoBody);
    w->durationPos = w->segmentDataPos + (long)(info.b.size() - infoBody.b.size() + durationOffset);

    Ebml video, entry, tracks;
    video.uint(0xB0, (uint64_t)width);  // PixelWidth
    video.uint(0xBA, (uint64_t)height); // PixelHeight
    entry.uint(0xD7, 1);                // TrackNumber
    entry.uint(0x73C5, 1);              // TrackUID
    entry.uint(0x83, 1);                // TrackType: video
    entry.uint(0x9C, 0);                // FlagLacing
    entry.str(0x86, "V_VP8");           // CodecID
    if (fps > 0)
        entry.uint(0x23E383, (uint64_t)(1000000000 / fps)); // DefaultDuration (ns)
    entry.master(0xE0, video);
    tracks.master(0xAE, entry);
    info.master(0x1654AE6B, tracks);
    writeBuf(f, info);
    return w;
}

/* The timestamp is in nanoseconds; blocks are stored in milliseconds. */
EXPORT void WebMWriterAddFrame(void *webmwriter, const uint8_t *data, int32_t length, int32_t isKeyFrame, int64_t timestamp)
{
    WebMWriter *w = (WebMWriter *)webmwriter;
    if (w == nullptr || data == nullptr || length <= 0)
        return;
    int64_t tc = timestamp / 1000000;
    int64_t relative = tc - w->clusterTimecode;
    if (w->clusterDataPos < 0 || isKeyFrame || relative > 32767 || relative < -32768)
    {
        if (w->clusterDataPos >= 0)
            patchSize(w->file, w->clusterDataPos);
        Ebml cluster;
        cluster.id(0x1F43B675);
        cluster.size(0, 8);
        writeBuf(w->file, cluster);
        w->clusterDataPos = ftell(w->file);
        Ebml timecode;
        timecode.uint(0xE7, (uint64_t)(tc < 0 ? 0 : tc));
        writeBuf(w->file, timecode);
        w->clusterTimecode = tc < 0 ? 0 : tc;
        relative = tc - w->clusterTimecode;
    }
    Ebml block;
    block.id(0xA3);  // SimpleBlock
    block.size((uint64_t)length + 4);
    block.b.push_back(0x81);  // track 1
    block.b.push_back((uint8_t)((relative >> 8) & 0xFF));
    block.b.push_back((uint8_t)(relative & 0xFF));
    block.b.push_back(isKeyFrame ? 0x80 : 0x00);
    writeBuf(w->file, block);
    fwrite(data, 1, (size_t)length, w->file);
    if (tc > w->lastTimecode)
        w->lastTimecode = tc;
}

EXPORT void WebMWriterDestroy(void *webmwriter)
{
    WebMWriter *w = (WebMWriter *)webmwriter;
    if (w == nullptr)
        return;
    if (w->clusterDataPos >= 0)
        patchSize(w->file, w->clusterDataPos);
    patchSize(w->file, w->segmentDataPos);
    double duration = w->clusterDataPos >= 0 ? (double)w->lastTimecode + w->frameMs : 0;
    uint64_t v;
    memcpy(&v, &duration, 8);
    uint8_t bytes[8];
    for (int i = 0; i < 8; i++) bytes[i] = (uint8_t)(v >> (8 * (7 - i)));
    fseek(w->file, w->durationPos, SEEK_SET);
    fwrite(bytes, 1, 8, w->file);
    fclose(w->file);
    delete w;
}
