//! 加内边距（ap_*）：图片放进带内边距与背景色的画布；.9.png 源图保留并重算拉伸线。
//! 输入为直通 alpha 的 BGRA32；结果为 ApResult { data, w, h, effectivePadding }（预乘 BGRA，用 ap_free 释放）。

use crate::ffi::guard;
use crate::np::{border_marks, bordered, intervals, layout, map_run, runs, to_dst, Px};

/// C# 侧 `ApResult { IntPtr Data; int Width; int Height; int EffectivePadding; }`。
#[repr(C)]
pub struct ApResult {
    data: *mut u8,
    w: i32,
    h: i32,
    effective_padding: i32,
}

/// 解析 .9.png 四边的标记，写入 out：依次为上、左、下、右各一组 `[n, (a, b)×n]`，坐标不含边框、
/// 区间半开。返回写入的个数；边框上没有标记、或 cap 不够时返回 0。
///
/// # Safety
/// `src` 为 null 或指向 w*h*4 字节；`out` 为 null 或指向 cap 个 i32。
#[no_mangle]
pub unsafe extern "C" fn ap_parse9(src: *const u8, w: i32, h: i32, out: *mut i32, cap: i32) -> i32 {
    if src.is_null() || out.is_null() || w < 3 || h < 3 || cap <= 0 {
        return 0;
    }
    let px = std::slice::from_raw_parts(src, w as usize * h as usize * 4);
    let out = std::slice::from_raw_parts_mut(out, cap as usize);
    guard(|| 0, || {
        let marks = border_marks(px, w as usize, h as usize);
        if !marks.iter().flatten().any(|&m| m) {
            return 0;
        }
        let mut v = Vec::new();
        for m in &marks {
            let rs = runs(m);
            v.push(rs.len() as i32);
            v.extend(rs.iter().flat_map(|r| [r.0 as i32, r.1 as i32]));
        }
        if v.len() > out.len() {
            return 0;
        }
        out[..v.len()].copy_from_slice(&v);
        v.len() as i32
    })
}

/// 画布 canvasW×canvasH：底色 (bgR, bgG, bgB) × opacity，四周留 padding（放不下时缩到让中间至少剩
/// 1 像素，实际值写入 effectivePadding），图在中间区域居中——keepRatio=1 等比适配，否则铺满。
/// guides（ap_parse9 的结果）非空时源图按 .9.png 处理：去掉边框后排版，输出外加 1px 边框，
/// 原标记按内容的位置与缩放重算。
///
/// # Safety
/// `src` 指向 sw*sh*4 字节；`guides` 为 null 或指向 guides_len 个 i32。
#[no_mangle]
pub unsafe extern "C" fn ap_render(
    src: *const u8, sw: i32, sh: i32, canvas_w: i32, canvas_h: i32, padding: i32, keep_ratio: i32, bg_r: i32,
    bg_g: i32, bg_b: i32, opacity: f64, guides: *const i32, guides_len: i32,
) -> *mut ApResult {
    let nine = !guides.is_null() && guides_len > 0;
    if src.is_null() || canvas_w <= 0 || canvas_h <= 0 || sw <= 0 || sh <= 0 || (nine && (sw < 3 || sh < 3)) {
        return std::ptr::null_mut();
    }
    let px = std::slice::from_raw_parts(src, sw as usize * sh as usize * 4);
    let g = if nine { std::slice::from_raw_parts(guides, guides_len as usize) } else { &[] };
    guard(std::ptr::null_mut, || {
        let (cw, ch) = (canvas_w as usize, canvas_h as usize);
        let eff = padding.clamp(0, (canvas_w.min(canvas_h) - 1) / 2) as usize;
        let o = nine as usize;
        let (iw, ih) = (sw as usize - 2 * o, sh as usize - 2 * o);
        let (bw, bh) = (cw - 2 * eff, ch - 2 * eff);
        let (dw, dh) = if keep_ratio != 0 {
            let k = (bw as f64 / iw as f64).min(bh as f64 / ih as f64);
            (((iw as f64 * k).round() as usize).clamp(1, bw), ((ih as f64 * k).round() as usize).clamp(1, bh))
        } else {
            (bw, bh)
        };
        let (ox, oy) = (eff + (bw - dw) / 2, eff + (bh - dh) / 2);
        let a = (opacity.clamp(0.0, 1.0) * 255.0).round() as f32;
        let fill = [bg_b, bg_g, bg_r].map(|c| c.clamp(0, 255) as f32 * a / 255.0);
        let mut out = Px::new(cw, ch, [fill[0], fill[1], fill[2], a]);
        let img = Px::from_bgra(px, sw as usize, o, o, iw, ih);
        let (hx, vy) = (layout(iw, &[], dw as f32), layout(ih, &[], dh as f32));
        out.draw(&img.resample(&intervals(&hx, dw as f32, dw), &intervals(&vy, dh as f32, dh)), ox, oy);
        if nine {
            let mut edges: Vec<Vec<(usize, usize)>> = Vec::new();
            let mut i = 0;
            for e in 0..4 {
                let n = g.get(i).copied().unwrap_or(0).max(0) as usize;
                let (parts, off) = if e % 2 == 0 { (&hx, ox) } else { (&vy, oy) };
                edges.push(
                    g.get(i + 1..(i + 1 + 2 * n).min(g.len()))
                        .unwrap_or(&[])
                        .chunks_exact(2)
                        .map(|r| map_run(|s| off as f32 + to_dst(parts, s), (r[0].max(0) as usize, r[1].max(0) as usize)))
                        .collect(),
                );
                i += 1 + 2 * n;
            }
            out = bordered(&out, [&edges[0], &edges[1], &edges[2], &edges[3]]);
        }
        let data = Box::into_raw(out.bytes().into_boxed_slice()) as *mut u8;
        Box::into_raw(Box::new(ApResult { data, w: out.w as i32, h: out.h as i32, effective_padding: eff as i32 }))
    })
}

/// # Safety
/// `p` 为 null 或 ap_render 返回的结果，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn ap_free(p: *mut ApResult) {
    if p.is_null() {
        return;
    }
    let r = Box::from_raw(p);
    if !r.data.is_null() {
        drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(r.data, r.w as usize * r.h as usize * 4)));
    }
}
