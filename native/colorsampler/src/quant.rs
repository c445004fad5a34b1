//! libimagequant 2.x 绑定：把一帧或多帧 RGBA8 量化到同一个调色板。

use std::ffi::{c_int, c_uint, c_void};

#[repr(C)]
struct Palette {
    count: c_uint,
    entries: [[u8; 4]; 256],
}

#[link(name = "imagequant")]
extern "C" {
    fn liq_attr_create() -> *mut c_void;
    fn liq_attr_destroy(a: *mut c_void);
    fn liq_set_max_colors(a: *mut c_void, n: c_int) -> c_int;
    fn liq_image_create_rgba(a: *const c_void, px: *const c_void, w: c_int, h: c_int, gamma: f64) -> *mut c_void;
    fn liq_image_destroy(i: *mut c_void);
    fn liq_image_quantize(i: *mut c_void, a: *mut c_void, out: *mut *mut c_void) -> c_int;
    fn liq_histogram_create(a: *const c_void) -> *mut c_void;
    fn liq_histogram_add_image(hist: *mut c_void, a: *const c_void, i: *mut c_void) -> c_int;
    fn liq_histogram_quantize(hist: *mut c_void, a: *mut c_void, out: *mut *mut c_void) -> c_int;
    fn liq_histogram_destroy(hist: *mut c_void);
    fn liq_set_dithering_level(r: *mut c_void, level: f32) -> c_int;
    fn liq_write_remapped_image(r: *mut c_void, i: *mut c_void, buf: *mut c_void, size: usize) -> c_int;
    fn liq_get_palette(r: *mut c_void) -> *const Palette;
    fn liq_result_destroy(r: *mut c_void);
}

pub struct Quantized {
    /// RGBA 调色板。
    pub palette: Vec<[u8; 4]>,
    /// 每帧一个索引图（w*h 字节）。
    pub indices: Vec<Vec<u8>>,
}

/// 独占的 liq 对象，离开作用域即销毁。
struct Own(*mut c_void, unsafe extern "C" fn(*mut c_void));
impl Drop for Own {
    fn drop(&mut self) {
        if !self.0.is_null() {
            unsafe { (self.1)(self.0) }
        }
    }
}

fn check(code: c_int, what: &str) -> Result<(), String> {
    if code == 0 { Ok(()) } else { Err(format!("调色板量化失败（{what}，错误码 {code}）")) }
}

/// 所有帧共用一个至多 `colors`（2..256）色的调色板；dither 0..1。
pub fn quantize(frames: &[&[u8]], w: u32, h: u32, colors: u32, dither: f32) -> Result<Quantized, String> {
    let (wi, hi) = (w as c_int, h as c_int);
    unsafe {
        let attr = Own(liq_attr_create(), liq_attr_destroy);
        if attr.0.is_null() {
            return Err("无法初始化调色板量化".into());
        }
        check(liq_set_max_colors(attr.0, colors.clamp(2, 256) as c_int), "色数")?;
        let image = |f: &[u8]| {
            let i = Own(liq_image_create_rgba(attr.0, f.as_ptr() as *const c_void, wi, hi, 0.0), liq_image_destroy);
            if i.0.is_null() { Err("调色板量化：图片尺寸无效".to_string()) } else { Ok(i) }
        };
        let mut res = std::ptr::null_mut();
        if let [f] = frames {
            // 单张图直接量化，比走直方图快。
            check(liq_image_quantize(image(f)?.0, attr.0, &mut res), "生成调色板")?;
        } else {
            let hist = Own(liq_histogram_create(attr.0), liq_histogram_destroy);
            for f in frames {
                check(liq_histogram_add_image(hist.0, attr.0, image(f)?.0), "统计颜色")?;
            }
            check(liq_histogram_quantize(hist.0, attr.0, &mut res), "生成调色板")?;
        }
        let res = Own(res, liq_result_destroy);
        check(liq_set_dithering_level(res.0, if dither.is_finite() { dither.clamp(0.0, 1.0) } else { 0.0 }), "抖动")?;
        let mut indices = Vec::with_capacity(frames.len());
        for f in frames {
            let img = image(f)?;
            let mut buf = vec![0u8; w as usize * h as usize];
            check(liq_write_remapped_image(res.0, img.0, buf.as_mut_ptr() as *mut c_void, buf.len()), "映射")?;
            indices.push(buf);
        }
        // 调色板在映射之后才最终确定。
        let p = &*liq_get_palette(res.0);
        Ok(Quantized { palette: p.entries[..p.count.min(256) as usize].to_vec(), indices })
    }
}
