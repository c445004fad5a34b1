//! 序列帧文件夹 → 动画 WebP / APNG（an_*），结果以 JSON 交回。
//!
//! 参数：fmt 0=动画 WebP，1=APNG；mode 0=自动（有透明：调色板量化+无损，全不透明：有损），
//! 1=无损（colors>0 时先量化到共享调色板），2=有损（quality），3=无损且不量化；
//! colors 0 = 不量化；fit 0=画布取所有帧的最大宽高、帧居中不缩放，
//! 1=画布取 canvasW×canvasH、帧等比缩放居中（画布为 0 时按 0 处理）。APNG 始终无损直存。
//! JSON：{ ok, frames, width, height, bytes, lossless（编码是否无损）, mode, message }

use std::cmp::Ordering;
use std::path::{Path, PathBuf};

use image::{imageops, ImageBuffer, Rgba as Px};
use serde_json::json;

use crate::ffi::{arg_path, guard, rs_string, rs_string_free, RsString};
use crate::imgio::{self, Rgba};
use crate::{quant, webp};

const EXTS: [&str; 8] = ["png", "jpg", "jpeg", "bmp", "gif", "webp", "tif", "tiff"];
/// 所有帧合成后的像素总量上限（字节）。
const MAX_TOTAL: u64 = 2 << 30;

/// # Safety
/// 文本参数为 UTF-16 指针 + 字符数（null 配 0 表示空）。
#[no_mangle]
pub unsafe extern "C" fn an_compose(
    dir: *const u16, dir_len: i32, out_path: *const u16, out_len: i32,
    fmt: i32, mode: i32, frame_ms: u32, loop_count: u32,
    colors: u32, quality: u32, canvas_w: u32, canvas_h: u32, fit: i32,
) -> *mut RsString {
    let j = guard(
        || Err("动图核心内部错误".to_string()),
        || {
            let (d, o) = (arg_path(dir, dir_len), arg_path(out_path, out_len));
            let canvas = (fit != 0 && canvas_w > 0 && canvas_h > 0).then_some((canvas_w, canvas_h));
            run(&d, &o, fmt, mode, frame_ms, loop_count, colors, quality, canvas)
        },
    )
    .unwrap_or_else(|m| json!({"ok": false, "frames": 0, "width": 0, "height": 0, "bytes": 0, "lossless": false, "mode": "", "message": m}));
    rs_string(&j.to_string())
}

/// # Safety
/// `p` 为 null 或 an_compose 的返回值，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn an_free_rs(p: *mut RsString) {
    rs_string_free(p)
}

/// 自然排序：数字段按数值比较（f2 在 f10 前），其余字符不分大小写。
pub(crate) fn natural(a: &str, b: &str) -> Ordering {
    let (a, b): (Vec<char>, Vec<char>) = (a.chars().collect(), b.chars().collect());
    let (mut i, mut j) = (0, 0);
    while i < a.len() && j < b.len() {
        if a[i].is_ascii_digit() && b[j].is_ascii_digit() {
            let (si, sj) = (i, j);
            while i < a.len() && a[i].is_ascii_digit() { i += 1; }
            while j < b.len() && b[j].is_ascii_digit() { j += 1; }
            let trim = |s: &[char]| -> Vec<char> { s.iter().skip_while(|&&c| c == '0').copied().collect() };
            let (x, y) = (trim(&a[si..i]), trim(&b[sj..j]));
            match x.len().cmp(&y.len()).then_with(|| x.cmp(&y)) {
                Ordering::Equal => continue,
                o => return o,
            }
        }
        let lower = |c: char| c.to_lowercase().next().unwrap_or(c);
        match lower(a[i]).cmp(&lower(b[j])) {
            Ordering::Equal => { i += 1; j += 1; }
            o => return o,
        }
    }
    (a.len() - i).cmp(&(b.len() - j))
}

/// 文件夹里的图片帧（不含子文件夹与 "._" 开头的文件），按自然顺序。
fn list_frames(dir: &Path) -> Result<Vec<(String, PathBuf)>, String> {
    let rd = std::fs::read_dir(dir).map_err(|e| format!("读取文件夹失败：{e}"))?;
    let mut files: Vec<(String, PathBuf)> = rd
        .filter_map(|e| e.ok())
        .filter(|e| e.file_type().map(|t| !t.is_dir()).unwrap_or(false))
        .map(|e| (e.file_name().to_string_lossy().into_owned(), e.path()))
        .filter(|(n, p)| {
            let ext = p.extension().map(|x| x.to_string_lossy().to_lowercase()).unwrap_or_default();
            !n.starts_with("._") && EXTS.contains(&ext.as_str())
        })
        .collect();
    files.sort_by(|a, b| natural(&a.0, &b.0).then_with(|| a.0.cmp(&b.0)));
    Ok(files)
}

/// 把一帧放到 cw×ch 的透明画布中央；scale 时先等比缩放到恰好放进画布（预乘 alpha 后重采样）。
fn place(img: Rgba, cw: u32, ch: u32, scale: bool) -> Vec<u8> {
    if img.w == cw && img.h == ch {
        return img.px;
    }
    let (w, h, px) = if scale {
        let r = (cw as f64 / img.w as f64).min(ch as f64 / img.h as f64);
        let nw = ((img.w as f64 * r).round() as u32).clamp(1, cw);
        let nh = ((img.h as f64 * r).round() as u32).clamp(1, ch);
        // f32 像素按 0..1 归一（image 的重采样会夹到这个范围）。
        let pre: ImageBuffer<Px<f32>, Vec<f32>> = ImageBuffer::from_fn(img.w, img.h, |x, y| {
            let p = &img.px[(y as usize * img.w as usize + x as usize) * 4..][..4];
            let a = p[3] as f32 / 255.0;
            Px([p[0] as f32 * a / 255.0, p[1] as f32 * a / 255.0, p[2] as f32 * a / 255.0, a])
        });
        let out = imageops::resize(&pre, nw, nh, imageops::FilterType::CatmullRom);
        let px = out
            .pixels()
            .flat_map(|p| {
                let a = p[3].clamp(0.0, 1.0);
                let k = if a > 0.0 { 255.0 / a } else { 0.0 };
                let c = |v: f32| (v * k).round().clamp(0.0, 255.0) as u8;
                [c(p[0]), c(p[1]), c(p[2]), (a * 255.0).round() as u8]
            })
            .collect();
        (nw, nh, px)
    } else {
        (img.w.min(cw), img.h.min(ch), img.px)
    };
    let (x0, y0) = ((cw - w) as usize / 2, (ch - h) as usize / 2);
    let mut out = vec![0u8; cw as usize * ch as usize * 4];
    let src_stride = if scale { w as usize } else { img.w as usize } * 4;
    for y in 0..h as usize {
        let dst = ((y0 + y) * cw as usize + x0) * 4;
        out[dst..dst + w as usize * 4].copy_from_slice(&px[y * src_stride..][..w as usize * 4]);
    }
    out
}

#[allow(clippy::too_many_arguments)]
fn run(dir: &Path, out: &Path, fmt: i32, mode: i32, frame_ms: u32, loops: u32, colors: u32, quality: u32, canvas: Option<(u32, u32)>) -> Result<serde_json::Value, String> {
    if !(0..=1).contains(&fmt) {
        return Err(format!("不支持的动图格式：{fmt}（0=动画 WebP，1=APNG）"));
    }
    if !(0..=3).contains(&mode) {
        return Err(format!("不支持的压缩模式：{mode}"));
    }
    if out.as_os_str().is_empty() {
        return Err("输出路径为空".into());
    }
    let (mode, colors) = if mode == 3 { (1, 0) } else { (mode, colors.min(256)) };
    let delay = if frame_ms == 0 { 100 } else { frame_ms.min(0xFF_FFFF) };

    let mut skipped = Vec::new();
    let mut files = Vec::new();
    for (name, path) in list_frames(dir)? {
        match imgio::probe(&path) {
            Some((w, h)) if w > 0 && h > 0 => files.push((name, path, w, h)),
            _ => skipped.push(name),
        }
    }
    if files.is_empty() {
        return Err("文件夹里没有可用的图片帧".into());
    }
    let (cw, ch) = canvas.unwrap_or_else(|| (files.iter().map(|f| f.2).max().unwrap_or(1), files.iter().map(|f| f.3).max().unwrap_or(1)));
    if fmt == 0 && (cw > webp::MAX_DIM || ch > webp::MAX_DIM) {
        return Err(format!("WebP 画布宽高不能超过 {}（当前 {cw}×{ch}）", webp::MAX_DIM));
    }
    let total = cw as u64 * ch as u64 * 4 * files.len() as u64;
    if total > MAX_TOTAL {
        return Err(format!("{} 帧 × {cw}×{ch} 需要约 {} MB 内存，请减少帧数或缩小画布", files.len(), total >> 20));
    }

    let mut frames = Vec::with_capacity(files.len());
    for (name, path, _, _) in &files {
        match imgio::load(path) {
            Ok(img) => frames.push(place(img, cw, ch, canvas.is_some())),
            Err(_) => skipped.push(name.clone()),
        }
    }
    if frames.is_empty() {
        return Err("文件夹里的图片都无法解码".into());
    }
    let alpha = frames.iter().any(|f| f.chunks_exact(4).any(|p| p[3] != 255));

    let (data, lossless, label) = if fmt == 1 {
        (apng(&frames, cw, ch, alpha, delay, loops)?, true, "apng")
    } else {
        let lossless = mode == 1 || (mode == 0 && alpha);
        let palette = lossless && colors > 0;
        if palette {
            let q = quant::quantize(&frames.iter().map(|f| f.as_slice()).collect::<Vec<_>>(), cw, ch, colors, 0.0)?;
            for (f, idx) in frames.iter_mut().zip(&q.indices) {
                *f = idx.iter().flat_map(|&i| q.palette[i as usize]).collect();
            }
        }
        let mut enc = webp::AnimEncoder::new(cw, ch, loops)?;
        for (i, f) in frames.iter().enumerate() {
            enc.add(f, cw, ch, (i as u64 * delay as u64).min(i32::MAX as u64) as i32, lossless, if lossless { 75.0 } else { quality.min(100) as f32 })?;
        }
        let end = (frames.len() as u64 * delay as u64).min(i32::MAX as u64) as i32;
        let label = if !lossless { "webp-lossy" } else if palette { "webp-palette" } else { "webp-lossless" };
        (enc.finish(end)?, lossless, label)
    };
    std::fs::write(out, &data).map_err(|e| format!("写入输出失败：{e}"))?;
    let message = if skipped.is_empty() { String::new() } else { format!("跳过 {} 个无法解码的文件：{}", skipped.len(), skipped.join("、")) };
    Ok(json!({
        "ok": true, "frames": frames.len(), "width": cw, "height": ch, "bytes": data.len() as i64,
        "lossless": lossless, "mode": label, "message": message,
    }))
}

fn apng(frames: &[Vec<u8>], w: u32, h: u32, alpha: bool, delay: u32, loops: u32) -> Result<Vec<u8>, String> {
    let err = |e: png::EncodingError| format!("APNG 编码失败：{e}");
    // 帧间隔以 num/den 秒存成两个 u16。
    let (num, den) = if delay <= 65535 { (delay, 1000) } else { ((delay / 10).min(65535), 100) };
    let mut buf = Vec::new();
    let mut e = png::Encoder::new(&mut buf, w, h);
    e.set_color(if alpha { png::ColorType::Rgba } else { png::ColorType::Rgb });
    e.set_depth(png::BitDepth::Eight);
    e.set_adaptive_filter(png::AdaptiveFilterType::Adaptive);
    e.set_animated(frames.len() as u32, loops).map_err(err)?;
    e.set_frame_delay(num as u16, den).map_err(err)?;
    let mut wr = e.write_header().map_err(err)?;
    for f in frames {
        if alpha { wr.write_image_data(f) } else { wr.write_image_data(&imgio::rgb(f)) }.map_err(err)?;
    }
    wr.finish().map_err(err)?;
    Ok(buf)
}
