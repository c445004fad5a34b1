//! 单张图片压缩（icmp_*）：调色板 PNG / cjpeg 出 JPEG / 有损 WebP，结果以 JSON 交回。
//!
//! JSON：{ ok, bytes（输出文件字节数）, palette（调色板色数，非调色板为 0）,
//!         psnr（输出对输入的 PSNR，dB，完全一致记 100）, mode, width, height, message }

use std::io::Write;
use std::path::Path;
use std::process::{Command, Stdio};

use serde_json::json;

use crate::ffi::{arg_path, guard, rs_string, rs_string_free, RsString};
use crate::imgio::{self, Rgba};
use crate::{quant, webp};

/// 预算不够时色数最多降到这里（请求色数更少时以请求为准）。
const MIN_BUDGET_COLORS: u32 = 16;

struct Out {
    data: Vec<u8>,
    palette: usize,
    /// 输出解码回来的 RGBA，用来算 PSNR。
    decoded: Rgba,
    mode: &'static str,
    message: String,
}

/// # Safety
/// 文本参数为 UTF-16 指针 + 字符数（null 配 0 表示空）。
#[no_mangle]
pub unsafe extern "C" fn icmp_compress(
    in_path: *const u16, in_len: i32, out_path: *const u16, out_len: i32,
    format: i32, colors: u32, quality: u32, dither: f32,
    budget_pct: u32, cjpeg: *const u16, cjpeg_len: i32,
) -> *mut RsString {
    let j = guard(
        || Err("压缩核心内部错误".to_string()),
        || {
            let (src, dst, cj) = (arg_path(in_path, in_len), arg_path(out_path, out_len), arg_path(cjpeg, cjpeg_len));
            run(&src, &dst, format, colors, quality, dither, budget_pct, &cj)
        },
    )
    .unwrap_or_else(|m| json!({"ok": false, "bytes": 0, "palette": 0, "psnr": 0.0, "mode": "", "width": 0, "height": 0, "message": m}));
    rs_string(&j.to_string())
}

/// # Safety
/// `p` 为 null 或 icmp_compress 的返回值，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn icmp_free_rs(p: *mut RsString) {
    rs_string_free(p)
}

#[allow(clippy::too_many_arguments)]
fn run(src: &Path, dst: &Path, format: i32, colors: u32, quality: u32, dither: f32, budget: u32, cjpeg: &Path) -> Result<serde_json::Value, String> {
    if src.as_os_str().is_empty() || dst.as_os_str().is_empty() {
        return Err("输入或输出路径为空".into());
    }
    let orig = std::fs::metadata(src).map_err(|e| format!("读取输入失败：{e}"))?.len();
    let img = imgio::load(src)?;
    if img.w == 0 || img.h == 0 {
        return Err("图片尺寸为 0".into());
    }
    let quality = quality.min(100);
    let out = match format {
        0 => to_png(&img, colors, dither, budget, orig)?,
        1 => to_jpeg(&img, quality, cjpeg)?,
        2 => to_webp(&img, quality)?,
        _ => return Err(format!("不支持的输出格式：{format}（0=PNG，1=JPEG，2=WebP）")),
    };
    std::fs::write(dst, &out.data).map_err(|e| format!("写入输出失败：{e}"))?;
    // JPEG 没有 alpha：和铺白底后的原图比。
    let reference = if format == 1 { flatten_white(&img) } else { img };
    Ok(json!({
        "ok": true, "bytes": out.data.len() as i64, "palette": out.palette as i32,
        "psnr": psnr(&reference, &out.decoded), "mode": out.mode,
        "width": reference.w, "height": reference.h, "message": out.message,
    }))
}

fn to_png(img: &Rgba, colors: u32, dither: f32, budget: u32, orig: u64) -> Result<Out, String> {
    if colors == 0 {
        // 0 色 = 不量化，无损真彩 PNG。
        let data = imgio::png_rgba(img)?;
        return Ok(Out { data, palette: 0, decoded: Rgba { w: img.w, h: img.h, px: img.px.clone() }, mode: "png-lossless", message: String::new() });
    }
    let limit = if budget > 0 { orig.saturating_mul(budget as u64) / 100 } else { u64::MAX };
    let want = colors.min(256);
    let floor = want.clamp(2, MIN_BUDGET_COLORS);
    let mut n = want;
    let mut tries = 0;
    let mut best: Option<(Vec<u8>, quant::Quantized)> = None;
    loop {
        let q = quant::quantize(&[&img.px], img.w, img.h, n, dither)?;
        let data = imgio::png_indexed(img.w, img.h, &q.palette, &q.indices[0])?;
        let used = q.palette.len() as u32;
        let fits = data.len() as u64 <= limit;
        tries += 1;
        if best.as_ref().is_none_or(|b| data.len() < b.0.len()) {
            best = Some((data, q));
        }
        if fits || used <= floor {
            break;
        }
        n = (used * 3 / 4).max(floor);
    }
    let (data, q) = best.expect("至少量化一次");
    let used = q.palette.len();
    let message = if data.len() as u64 > limit {
        format!("降到 {used} 色仍超出体积上限（{} B > 原图的 {budget}% = {limit} B）", data.len())
    } else if tries > 1 {
        format!("为满足体积上限（原图的 {budget}%）降到 {used} 色")
    } else {
        String::new()
    };
    let px = q.indices[0].iter().flat_map(|&i| q.palette[i as usize]).collect();
    Ok(Out { data, palette: used, decoded: Rgba { w: img.w, h: img.h, px }, mode: "png-palette", message })
}

fn flatten_white(img: &Rgba) -> Rgba {
    let px = img
        .px
        .chunks_exact(4)
        .flat_map(|p| {
            let a = p[3] as u32;
            let f = |c: u8| ((c as u32 * a + 255 * (255 - a) + 127) / 255) as u8;
            [f(p[0]), f(p[1]), f(p[2]), 255]
        })
        .collect();
    Rgba { w: img.w, h: img.h, px }
}

fn to_jpeg(img: &Rgba, quality: u32, cjpeg: &Path) -> Result<Out, String> {
    if cjpeg.as_os_str().is_empty() {
        return Err("未找到 cjpeg（请安装 libjpeg-turbo 的 cjpeg 并放到 PATH），无法输出 JPEG".into());
    }
    let flat = flatten_white(img);
    let mut ppm = format!("P6\n{} {}\n255\n", img.w, img.h).into_bytes();
    ppm.extend(imgio::rgb(&flat.px));
    let mut cmd = Command::new(cjpeg);
    cmd.args(["-quality", &quality.max(1).to_string(), "-optimize"]).stdin(Stdio::piped()).stdout(Stdio::piped()).stderr(Stdio::piped());
    #[cfg(windows)]
    {
        use std::os::windows::process::CommandExt;
        cmd.creation_flags(0x0800_0000); // CREATE_NO_WINDOW
    }
    let mut child = cmd.spawn().map_err(|e| format!("无法运行 cjpeg（{}）：{e}", cjpeg.display()))?;
    let mut stdin = child.stdin.take().expect("stdin 已设为 piped");
    let feeder = std::thread::spawn(move || stdin.write_all(&ppm));
    let res = child.wait_with_output().map_err(|e| format!("cjpeg 运行失败：{e}"))?;
    let fed = feeder.join().unwrap_or(Ok(()));
    if !res.status.success() || res.stdout.is_empty() {
        let why = String::from_utf8_lossy(&res.stderr).trim().to_string();
        let why = if why.is_empty() { fed.err().map(|e| e.to_string()).unwrap_or_default() } else { why };
        return Err(format!("cjpeg 失败（{}）：{why}", res.status));
    }
    let dec = image::load_from_memory_with_format(&res.stdout, image::ImageFormat::Jpeg)
        .map_err(|e| format!("cjpeg 输出无法解码：{e}"))?
        .into_rgba8();
    let decoded = Rgba { w: dec.width(), h: dec.height(), px: dec.into_raw() };
    Ok(Out { data: res.stdout, palette: 0, decoded, mode: "jpeg-cjpeg", message: String::new() })
}

fn to_webp(img: &Rgba, quality: u32) -> Result<Out, String> {
    if img.w > webp::MAX_DIM || img.h > webp::MAX_DIM {
        return Err(format!("WebP 宽高不能超过 {}（当前 {}×{}）", webp::MAX_DIM, img.w, img.h));
    }
    let data = webp::encode(&img.px, img.w, img.h, quality as f32).ok_or("WebP 编码失败")?;
    let (w, h, px) = webp::decode(&data).ok_or("WebP 输出无法解码")?;
    Ok(Out { data, palette: 0, decoded: Rgba { w, h, px }, mode: "webp", message: String::new() })
}

/// 预乘 alpha 后逐通道比较（全透明处的颜色不计）；有 alpha 时 alpha 也算一个通道。
fn psnr(a: &Rgba, b: &Rgba) -> f64 {
    if a.w != b.w || a.h != b.h || a.px.len() != b.px.len() {
        return 0.0;
    }
    let with_alpha = !(a.opaque() && b.opaque());
    let (mut sum, mut n) = (0f64, 0f64);
    for (p, q) in a.px.chunks_exact(4).zip(b.px.chunks_exact(4)) {
        let (pa, qa) = (p[3] as f64 / 255.0, q[3] as f64 / 255.0);
        for c in 0..3 {
            let d = p[c] as f64 * pa - q[c] as f64 * qa;
            sum += d * d;
        }
        n += 3.0;
        if with_alpha {
            let d = p[3] as f64 - q[3] as f64;
            sum += d * d;
            n += 1.0;
        }
    }
    if sum == 0.0 {
        return 100.0;
    }
    (10.0 * (255.0f64 * 255.0 / (sum / n)).log10()).min(100.0)
}
