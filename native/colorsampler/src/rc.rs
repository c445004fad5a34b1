//! 图标改色（rc_*）：纯色替换、保留明暗、按映射行替换，以及主色提取。
//! 像素为直通 alpha 的 BGRA32（stride = w*4）。改色结果为 RcCanvas { width, height, data }（同为
//! 直通 BGRA32），用 rc_free 释放；参数无效时返回 null。

use crate::ffi::guard;

/// C# 侧 `RcMap`：源色、容差（0–100，RGB 欧氏距离占最大距离的百分比）、是否保留明暗、
/// 是否跟随主目标色、目标色与目标不透明度（0–1）。
#[repr(C)]
pub struct RcMap {
    src_r: i32,
    src_g: i32,
    src_b: i32,
    tol: f32,
    shade: i32,
    follow_main: i32,
    tgt_r: i32,
    tgt_g: i32,
    tgt_b: i32,
    tgt_a: f32,
}

#[repr(C)]
pub struct RcCanvas {
    width: i32,
    height: i32,
    data: *mut u8,
}

/// # Safety
/// `src` 为 null，或指向至少 w*h*4 字节。
unsafe fn pixels<'a>(src: *const u8, w: i32, h: i32) -> Option<&'a [u8]> {
    let n = (w.max(0) as usize).checked_mul(h.max(0) as usize)?.checked_mul(4)?;
    (n > 0 && !src.is_null()).then(|| std::slice::from_raw_parts(src, n))
}

/// BGRA 像素的亮度（BT.601），0–1。
fn luma(p: &[u8]) -> f32 {
    (0.114 * p[0] as f32 + 0.587 * p[1] as f32 + 0.299 * p[2] as f32) / 255.0
}

/// 以亮度 `base` 为基准给目标色（BGR）加明暗：亮度等于基准时就是目标色，更亮的按比例推向白，
/// 更暗的按比例压向黑。
fn shaded(tgt: [f32; 3], base: f32, l: f32) -> [u8; 3] {
    let d = l - base;
    tgt.map(|c| {
        let v = if d >= 0.0 { c + (255.0 - c) * d / (1.0 - base).max(1e-6) } else { c * (1.0 + d / base.max(1e-6)) };
        v.round().clamp(0.0, 255.0) as u8
    })
}

fn scale_alpha(a: u8, k: f32) -> u8 {
    (a as f32 * k).round().clamp(0.0, 255.0) as u8
}

/// mode 0=纯色替换，1=保留明暗，2=按映射行替换。a 为目标不透明度（0–1），乘到原 alpha 上；
/// alpha 为 0 的像素原样保留。映射模式下取容差内最近的一行，没有命中的像素不变。
///
/// # Safety
/// `src` 指向至少 w*h*4 字节；`maps` 为 null（此时 n 应为 0），或指向 n 个 RcMap。
#[no_mangle]
pub unsafe extern "C" fn rc_recolor(
    src: *const u8, w: i32, h: i32, mode: i32,
    r: i32, g: i32, b: i32, a: f32, maps: *const RcMap, n: i32,
) -> *mut RcCanvas {
    let Some(px) = pixels(src, w, h) else { return std::ptr::null_mut() };
    let maps: &[RcMap] = if maps.is_null() || n <= 0 { &[] } else { std::slice::from_raw_parts(maps, n as usize) };
    guard(std::ptr::null_mut, || {
        let main = [b as f32, g as f32, r as f32].map(|c| c.clamp(0.0, 255.0));
        let k = if a.is_nan() { 1.0 } else { a.clamp(0.0, 1.0) };
        // 保留明暗以可见像素按 alpha 加权的平均亮度为基准，这一亮度的像素正好变成目标色。
        let base = {
            let (sum, wt) = px.chunks_exact(4).filter(|p| p[3] > 0).fold((0.0f64, 0.0f64), |(s, t), p| (s + luma(p) as f64 * p[3] as f64, t + p[3] as f64));
            if wt > 0.0 { (sum / wt) as f32 } else { 0.5 }
        };
        let mut out = px.to_vec();
        for p in out.chunks_exact_mut(4).filter(|p| p[3] > 0) {
            let (rgb, k) = match mode {
                0 => (main.map(|c| c as u8), k),
                1 => (shaded(main, base, luma(p)), k),
                _ => {
                    let dist = |m: &RcMap| {
                        let d = [(p[2] as i32 - m.src_r), (p[1] as i32 - m.src_g), (p[0] as i32 - m.src_b)];
                        (d.iter().map(|v| (v * v) as f32).sum::<f32>()).sqrt() / (255.0 * 3f32.sqrt()) * 100.0
                    };
                    let hit = maps.iter().map(|m| (dist(m), m)).filter(|(d, m)| *d <= m.tol).min_by(|x, y| x.0.total_cmp(&y.0));
                    let Some((_, m)) = hit else { continue };
                    let tgt = if m.follow_main != 0 { main } else { [m.tgt_b, m.tgt_g, m.tgt_r].map(|c| c.clamp(0, 255) as f32) };
                    let rgb = if m.shade != 0 {
                        let s = [m.src_b, m.src_g, m.src_r, 255].map(|c| c.clamp(0, 255) as u8);
                        shaded(tgt, luma(&s), luma(p))
                    } else {
                        tgt.map(|c| c as u8)
                    };
                    (rgb, if m.tgt_a.is_nan() { 1.0 } else { m.tgt_a.clamp(0.0, 1.0) })
                }
            };
            p[..3].copy_from_slice(&rgb);
            p[3] = scale_alpha(p[3], k);
        }
        let data = Box::into_raw(out.into_boxed_slice()) as *mut u8;
        Box::into_raw(Box::new(RcCanvas { width: w, height: h, data }))
    })
}

/// 主色：alpha ≥ 128 的像素按每通道高 4 位分桶，占不透明像素 1% 以上的桶按像素数从多到少、
/// 取桶内平均色，与已选颜色太近（距离 < 32）的跳过，最多 8 个。颜色过于分散时一个也没有。
/// 结果按 R,G,B 三字节一组写进 out（最多 cap/3 组），返回组数；参数无效返回 0。
///
/// # Safety
/// `src` 指向至少 w*h*4 字节；`out` 为 null，或指向至少 cap 字节。
#[no_mangle]
pub unsafe extern "C" fn rc_palette(src: *const u8, w: i32, h: i32, out: *mut u8, cap: i32) -> i32 {
    let Some(px) = pixels(src, w, h) else { return 0 };
    if out.is_null() || cap < 3 {
        return 0;
    }
    let out = std::slice::from_raw_parts_mut(out, cap as usize);
    guard(|| 0, || {
        let mut buckets = vec![[0u64; 4]; 4096];
        let mut total = 0u64;
        for p in px.chunks_exact(4).filter(|p| p[3] >= 128) {
            let e = &mut buckets[(p[2] as usize >> 4) << 8 | (p[1] as usize >> 4) << 4 | p[0] as usize >> 4];
            e[0] += p[2] as u64;
            e[1] += p[1] as u64;
            e[2] += p[0] as u64;
            e[3] += 1;
            total += 1;
        }
        let mut big: Vec<_> = buckets.into_iter().filter(|e| e[3] > 0 && e[3] * 100 >= total).collect();
        big.sort_by(|x, y| y[3].cmp(&x[3]));
        let mut chosen: Vec<[u8; 3]> = Vec::new();
        for e in big {
            let c = [0, 1, 2].map(|i| ((e[i] + e[3] / 2) / e[3]) as u8);
            let near = |o: &[u8; 3]| (0..3).map(|i| (c[i] as i32 - o[i] as i32).pow(2)).sum::<i32>() < 32 * 32;
            if !chosen.iter().any(near) {
                chosen.push(c);
            }
            if chosen.len() == 8 || chosen.len() == out.len() / 3 {
                break;
            }
        }
        for (i, c) in chosen.iter().enumerate() {
            out[i * 3..i * 3 + 3].copy_from_slice(c);
        }
        chosen.len() as i32
    })
}

/// # Safety
/// `p` 为 null 或 rc_recolor 返回的指针，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn rc_free(p: *mut RcCanvas) {
    if p.is_null() {
        return;
    }
    let c = Box::from_raw(p);
    if !c.data.is_null() {
        let n = c.width as usize * c.height as usize * 4;
        drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(c.data, n)));
    }
}
