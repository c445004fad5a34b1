//! libwebp / libwebpmux 绑定（Debian libwebp 1.2.x 头文件布局）：静态图编解码与动画编码。

use std::ffi::{c_char, c_int, c_void, CStr};

const ENCODER_ABI: c_int = 0x020f;
const MUX_ABI: c_int = 0x0108;
/// 宽高上限（含）。
pub const MAX_DIM: u32 = 16383;

/// encode.h 的 WebPConfig：前三个字段之后还有 26 个 int/float 字段，这里只按大小占位。
#[repr(C)]
struct Config {
    lossless: c_int,
    quality: f32,
    method: c_int,
    rest: [c_int; 26],
}

/// encode.h 的 WebPPicture。
#[repr(C)]
struct Picture {
    use_argb: c_int,
    colorspace: c_int,
    width: c_int,
    height: c_int,
    y: *mut u8,
    u: *mut u8,
    v: *mut u8,
    y_stride: c_int,
    uv_stride: c_int,
    a: *mut u8,
    a_stride: c_int,
    pad1: [u32; 2],
    argb: *mut u32,
    argb_stride: c_int,
    pad2: [u32; 3],
    writer: *mut c_void,
    custom_ptr: *mut c_void,
    extra_info_type: c_int,
    extra_info: *mut u8,
    stats: *mut c_void,
    error_code: c_int,
    progress_hook: *mut c_void,
    user_data: *mut c_void,
    pad3: [u32; 3],
    pad4: *mut u8,
    pad5: *mut u8,
    pad6: [u32; 8],
    memory_: *mut c_void,
    memory_argb_: *mut c_void,
    pad7: [*mut c_void; 2],
}

/// mux.h 的 WebPAnimEncoderOptions（anim_params = { bgcolor, loop_count }）。
#[repr(C)]
struct AnimOptions {
    bgcolor: u32,
    loop_count: c_int,
    minimize_size: c_int,
    kmin: c_int,
    kmax: c_int,
    allow_mixed: c_int,
    verbose: c_int,
    padding: [u32; 4],
}

#[repr(C)]
struct Data {
    bytes: *const u8,
    size: usize,
}

#[link(name = "webp")]
extern "C" {
    fn WebPGetInfo(data: *const u8, size: usize, w: *mut c_int, h: *mut c_int) -> c_int;
    fn WebPDecodeRGBA(data: *const u8, size: usize, w: *mut c_int, h: *mut c_int) -> *mut u8;
    fn WebPEncodeRGBA(rgba: *const u8, w: c_int, h: c_int, stride: c_int, q: f32, out: *mut *mut u8) -> usize;
    fn WebPFree(p: *mut c_void);
    fn WebPConfigInitInternal(c: *mut Config, preset: c_int, q: f32, abi: c_int) -> c_int;
    fn WebPPictureInitInternal(p: *mut Picture, abi: c_int) -> c_int;
    fn WebPPictureImportRGBA(p: *mut Picture, rgba: *const u8, stride: c_int) -> c_int;
    fn WebPPictureFree(p: *mut Picture);
}

#[link(name = "webpmux")]
extern "C" {
    fn WebPAnimEncoderOptionsInitInternal(o: *mut AnimOptions, abi: c_int) -> c_int;
    fn WebPAnimEncoderNewInternal(w: c_int, h: c_int, o: *const AnimOptions, abi: c_int) -> *mut c_void;
    fn WebPAnimEncoderAdd(enc: *mut c_void, pic: *mut Picture, ts: c_int, cfg: *const Config) -> c_int;
    fn WebPAnimEncoderAssemble(enc: *mut c_void, out: *mut Data) -> c_int;
    fn WebPAnimEncoderGetError(enc: *mut c_void) -> *const c_char;
    fn WebPAnimEncoderDelete(enc: *mut c_void);
}

/// 拿走 libwebp 分配的内存。
unsafe fn take(p: *mut u8, n: usize) -> Vec<u8> {
    let v = std::slice::from_raw_parts(p, n).to_vec();
    WebPFree(p as *mut c_void);
    v
}

pub fn is_webp(b: &[u8]) -> bool {
    b.len() >= 12 && &b[0..4] == b"RIFF" && &b[8..12] == b"WEBP"
}

pub fn size(b: &[u8]) -> Option<(u32, u32)> {
    let (mut w, mut h) = (0, 0);
    (unsafe { WebPGetInfo(b.as_ptr(), b.len(), &mut w, &mut h) } != 0).then_some((w as u32, h as u32))
}

/// 解码静态 WebP 为 RGBA8（动画 WebP 不支持，返回 None）。
pub fn decode(b: &[u8]) -> Option<(u32, u32, Vec<u8>)> {
    let (mut w, mut h) = (0, 0);
    unsafe {
        let p = WebPDecodeRGBA(b.as_ptr(), b.len(), &mut w, &mut h);
        if p.is_null() {
            return None;
        }
        Some((w as u32, h as u32, take(p, w as usize * h as usize * 4)))
    }
}

/// 有损编码 RGBA8；quality 0..100。
pub fn encode(rgba: &[u8], w: u32, h: u32, quality: f32) -> Option<Vec<u8>> {
    let mut out = std::ptr::null_mut();
    unsafe {
        let n = WebPEncodeRGBA(rgba.as_ptr(), w as c_int, h as c_int, w as c_int * 4, quality, &mut out);
        if n == 0 || out.is_null() {
            return None;
        }
        Some(take(out, n))
    }
}

/// 动画 WebP 编码器：每帧都是整张画布大小的 RGBA8。
pub struct AnimEncoder(*mut c_void);

impl AnimEncoder {
    pub fn new(w: u32, h: u32, loop_count: u32) -> Result<Self, String> {
        unsafe {
            let mut o: AnimOptions = std::mem::zeroed();
            if WebPAnimEncoderOptionsInitInternal(&mut o, MUX_ABI) == 0 {
                return Err("libwebpmux 版本不匹配".into());
            }
            o.loop_count = loop_count.min(65535) as c_int;
            let e = WebPAnimEncoderNewInternal(w as c_int, h as c_int, &o, MUX_ABI);
            if e.is_null() {
                return Err("无法创建动画 WebP 编码器".into());
            }
            Ok(AnimEncoder(e))
        }
    }

    fn error(&self, what: &str) -> String {
        let e = unsafe { WebPAnimEncoderGetError(self.0) };
        let detail = if e.is_null() { String::new() } else { unsafe { CStr::from_ptr(e) }.to_string_lossy().into_owned() };
        format!("{what}失败：{detail}")
    }

    /// 加一帧；lossless 时 quality 表示压缩力度。
    pub fn add(&mut self, rgba: &[u8], w: u32, h: u32, ts_ms: i32, lossless: bool, quality: f32) -> Result<(), String> {
        unsafe {
            let mut cfg: Config = std::mem::zeroed();
            let mut pic: Picture = std::mem::zeroed();
            if WebPConfigInitInternal(&mut cfg, 0, quality, ENCODER_ABI) == 0 || WebPPictureInitInternal(&mut pic, ENCODER_ABI) == 0 {
                return Err("libwebp 版本不匹配".into());
            }
            cfg.lossless = lossless as c_int;
            pic.use_argb = 1;
            pic.width = w as c_int;
            pic.height = h as c_int;
            if WebPPictureImportRGBA(&mut pic, rgba.as_ptr(), w as c_int * 4) == 0 {
                WebPPictureFree(&mut pic);
                return Err("WebP 帧导入失败（内存不足？）".into());
            }
            let ok = WebPAnimEncoderAdd(self.0, &mut pic, ts_ms, &cfg);
            WebPPictureFree(&mut pic);
            if ok == 0 {
                return Err(self.error("WebP 帧编码"));
            }
        }
        Ok(())
    }

    /// 以 end_ms 作为最后一帧的结束时间，输出整个文件。
    pub fn finish(self, end_ms: i32) -> Result<Vec<u8>, String> {
        unsafe {
            let mut d = Data { bytes: std::ptr::null(), size: 0 };
            if WebPAnimEncoderAdd(self.0, std::ptr::null_mut(), end_ms, std::ptr::null()) == 0
                || WebPAnimEncoderAssemble(self.0, &mut d) == 0
                || d.bytes.is_null()
            {
                return Err(self.error("动画 WebP 合成"));
            }
            Ok(take(d.bytes as *mut u8, d.size))
        }
    }
}

impl Drop for AnimEncoder {
    fn drop(&mut self) {
        unsafe { WebPAnimEncoderDelete(self.0) }
    }
}
