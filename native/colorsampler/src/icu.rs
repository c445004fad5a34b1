//! 自动 / 点击抠图（icu_*）：去掉白底或从种子点漫水去色，结果铺到所选背景上。
//! 输入输出都是直通 BGRA32；结果为 McCut（见 mc.rs），用 icu_free 释放；参数无效时返回 null。
//! 背景 bg_type：0 透明，1 黑，2 白，3 自定义 (r, g, b)。

use crate::ffi::guard;
use crate::mc::{cut, cut_free, diff, McCut};

/// 从 starts 出发 4 邻接漫水，把 ok 的像素标进 mask。
fn flood(w: usize, h: usize, mask: &mut [bool], starts: impl IntoIterator<Item = usize>, ok: impl Fn(usize) -> bool) {
    let mut stack: Vec<usize> = starts.into_iter().filter(|&i| !mask[i] && ok(i)).collect();
    for &i in &stack {
        mask[i] = true;
    }
    while let Some(i) = stack.pop() {
        let (x, y) = (i % w, i / w);
        let mut push = |j: usize| {
            if !mask[j] && ok(j) {
                mask[j] = true;
                stack.push(j);
            }
        };
        if x > 0 { push(i - 1) }
        if x + 1 < w { push(i + 1) }
        if y > 0 { push(i - w) }
        if y + 1 < h { push(i + w) }
    }
}

/// removed 为真的像素换成背景；其余保留，非透明背景时按 alpha 铺到背景上。
fn render(px: &[u8], removed: &[bool], bg_type: i32, r: i32, g: i32, b: i32) -> Vec<u8> {
    let bg = match bg_type {
        1 => Some([0u8, 0, 0]),
        2 => Some([255, 255, 255]),
        3 => Some([b.clamp(0, 255) as u8, g.clamp(0, 255) as u8, r.clamp(0, 255) as u8]),
        _ => None,
    };
    let mut out = Vec::with_capacity(px.len());
    for (p, &gone) in px.chunks_exact(4).zip(removed) {
        match (bg, gone) {
            (None, true) => out.extend([0, 0, 0, 0]),
            (None, false) => out.extend_from_slice(p),
            (Some(c), true) => out.extend([c[0], c[1], c[2], 255]),
            (Some(c), false) => {
                let a = p[3] as u32;
                let mix = |s: u8, d: u8| ((s as u32 * a + d as u32 * (255 - a) + 127) / 255) as u8;
                out.extend([mix(p[0], c[0]), mix(p[1], c[1]), mix(p[2], c[2]), 255]);
            }
        }
    }
    out
}

/// 结果像素 + 保留数（未去掉的像素）装进 McCut。
fn finish(w: usize, h: usize, px: &[u8], removed: &[bool], bg_type: i32, r: i32, g: i32, b: i32) -> *mut McCut {
    cut(w, h, render(px, removed, bg_type, r, g, b), removed.iter().filter(|&&x| !x).count())
}

/// 自动去白底：三通道都不低于 threshold（或全透明）且与图边相连的像素是背景；
/// 剩下的前景里 8 邻接块面积小于 min_area 的杂点也去掉；dilate 时保留区再向外扩一圈。
///
/// # Safety
/// `src` 为 null 或指向 w*h*4 字节。
#[no_mangle]
pub unsafe extern "C" fn icu_auto(src: *const u8, w: i32, h: i32, threshold: i32, min_area: f64, dilate: i32,
    bg_type: i32, r: i32, g: i32, b: i32) -> *mut McCut {
    if src.is_null() || w <= 0 || h <= 0 {
        return std::ptr::null_mut();
    }
    let (w, h) = (w as usize, h as usize);
    let px = std::slice::from_raw_parts(src, w * h * 4);
    guard(std::ptr::null_mut, || {
        let white = |i: usize| {
            let p = &px[i * 4..i * 4 + 4];
            p[3] == 0 || p[..3].iter().all(|&c| c as i32 >= threshold)
        };
        let mut removed = vec![false; w * h];
        let border = (0..w).flat_map(|x| [x, (h - 1) * w + x]).chain((0..h).flat_map(|y| [y * w, y * w + w - 1]));
        flood(w, h, &mut removed, border, white);

        // 前景块（8 邻接）面积过小的当杂点去掉。
        let mut seen = removed.clone();
        for s in 0..w * h {
            if seen[s] {
                continue;
            }
            seen[s] = true;
            let (mut block, mut stack) = (vec![s], vec![s]);
            while let Some(i) = stack.pop() {
                let (x, y) = ((i % w) as isize, (i / w) as isize);
                for (dx, dy) in [(-1, -1), (0, -1), (1, -1), (-1, 0), (1, 0), (-1, 1), (0, 1), (1, 1)] {
                    let (nx, ny) = (x + dx, y + dy);
                    if nx < 0 || ny < 0 || nx >= w as isize || ny >= h as isize {
                        continue;
                    }
                    let j = ny as usize * w + nx as usize;
                    if !seen[j] {
                        seen[j] = true;
                        block.push(j);
                        stack.push(j);
                    }
                }
            }
            if (block.len() as f64) < min_area {
                for i in block {
                    removed[i] = true;
                }
            }
        }

        if dilate != 0 {
            let before = removed.clone();
            for (i, gone) in removed.iter_mut().enumerate() {
                let (x, y) = (i % w, i / w);
                let near_kept = (y.saturating_sub(1)..(y + 2).min(h))
                    .any(|ny| (x.saturating_sub(1)..(x + 2).min(w)).any(|nx| !before[ny * w + nx]));
                if *gone && near_kept {
                    *gone = false;
                }
            }
        }
        finish(w, h, px, &removed, bg_type, r, g, b)
    })
}

/// 点击去色：从每个种子点 4 邻接漫水，与该种子颜色的最大通道差（含 alpha）不超过 tolerance 的像素去掉。
/// 图外的种子忽略；没有种子时原样保留。
///
/// # Safety
/// `src` 为 null 或指向 w*h*4 字节；`seeds` 为 null（此时 n 应为 0）或指向 n*2 个 int（x, y 交错）。
#[no_mangle]
pub unsafe extern "C" fn icu_click(src: *const u8, w: i32, h: i32, seeds: *const i32, n: i32, tolerance: i32,
    bg_type: i32, r: i32, g: i32, b: i32) -> *mut McCut {
    if src.is_null() || w <= 0 || h <= 0 {
        return std::ptr::null_mut();
    }
    let (w, h) = (w as usize, h as usize);
    let px = std::slice::from_raw_parts(src, w * h * 4);
    let seeds = if seeds.is_null() || n <= 0 { &[][..] } else { std::slice::from_raw_parts(seeds, n as usize * 2) };
    guard(std::ptr::null_mut, || {
        let mut removed = vec![false; w * h];
        for s in seeds.chunks_exact(2) {
            if s[0] < 0 || s[1] < 0 || s[0] as usize >= w || s[1] as usize >= h {
                continue;
            }
            let at = s[1] as usize * w + s[0] as usize;
            let c = &px[at * 4..at * 4 + 4];
            let (sr, sg, sb, sa) = (c[2] as i32, c[1] as i32, c[0] as i32, c[3] as i32);
            let near = |i: usize| {
                let p = &px[i * 4..i * 4 + 4];
                diff(p, sr, sg, sb).max((p[3] as i32 - sa).abs()) <= tolerance
            };
            // 已去掉的像素不再扩展，所以每颗种子单独漫水，互不挡路。
            let mut mine = vec![false; w * h];
            flood(w, h, &mut mine, [at], near);
            for (d, m) in removed.iter_mut().zip(mine) {
                *d |= m;
            }
        }
        finish(w, h, px, &removed, bg_type, r, g, b)
    })
}

/// # Safety
/// `p` 为 null 或 icu_auto / icu_click 的结果，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn icu_free(p: *mut McCut) {
    cut_free(p)
}
