//! 手动抠图（mc_*）：落点 → 平滑选区路径命令，按颜色 + 容差去色，数保留像素。
//! 抠图结果 McCut { width, height, kept, data }（data 为直通 BGRA32）也供 icu_* 使用；
//! 路径为 McPath { count, cmds }，每条命令 5 个 float（类型 0 移动 / 1 直线 / 2 二次曲线 / 3 闭合，x1, y1, x2, y2）。

use crate::ffi::guard;

/// C# 侧 `McCut { int Width; int Height; int Kept; IntPtr Data; }`。
#[repr(C)]
pub struct McCut {
    width: i32,
    height: i32,
    kept: i32,
    data: *mut u8,
}

/// C# 侧 `McPath { int Count; IntPtr Cmds; }`。
#[repr(C)]
pub struct McPath {
    count: i32,
    cmds: *mut f32,
}

/// BGRA32（w*h*4 字节）与保留像素数装进堆上的 McCut。
pub fn cut(w: usize, h: usize, px: Vec<u8>, kept: usize) -> *mut McCut {
    let kept = kept as i32;
    let data = Box::into_raw(px.into_boxed_slice()) as *mut u8;
    Box::into_raw(Box::new(McCut { width: w as i32, height: h as i32, kept, data }))
}

/// # Safety
/// `p` 为 null 或 `cut` 的结果，且只释放一次。
pub unsafe fn cut_free(p: *mut McCut) {
    if p.is_null() {
        return;
    }
    let c = Box::from_raw(p);
    let len = c.width as usize * c.height as usize * 4;
    drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(c.data, len)));
}

fn alpha_kept(px: &[u8]) -> usize {
    px.chunks_exact(4).filter(|p| p[3] > 0).count()
}

/// 像素 p（BGRA）与颜色 (r, g, b) 的最大通道差。
pub fn diff(p: &[u8], r: i32, g: i32, b: i32) -> i32 {
    (p[0] as i32 - b).abs().max((p[1] as i32 - g).abs()).max((p[2] as i32 - r).abs())
}

/// 平滑路径：去掉相邻重合点后，以各中间点为控制点、相邻点中点为端点连二次曲线，最后直线连到末点。
/// 不足两个不同点时只有一个移动命令。
///
/// # Safety
/// `pts` 为 null（此时 n 应为 0）或指向 n*2 个 float（x, y 交错）。
#[no_mangle]
pub unsafe extern "C" fn mc_path(pts: *const f32, n: i32, close: i32) -> *mut McPath {
    let flat = if pts.is_null() || n <= 0 { &[][..] } else { std::slice::from_raw_parts(pts, n as usize * 2) };
    guard(std::ptr::null_mut, || {
        let mut p: Vec<(f32, f32)> = Vec::with_capacity(flat.len() / 2);
        for c in flat.chunks_exact(2) {
            if p.last().is_some_and(|l: &(f32, f32)| (l.0 - c[0]).abs() < 0.0001 && (l.1 - c[1]).abs() < 0.0001) {
                continue;
            }
            p.push((c[0], c[1]));
        }
        let mut cmds: Vec<f32> = Vec::new();
        if let Some(&(x, y)) = p.first() {
            cmds.extend([0.0, x, y, 0.0, 0.0]);
        }
        if p.len() >= 2 {
            for i in 1..p.len() - 1 {
                let (mx, my) = ((p[i].0 + p[i + 1].0) / 2.0, (p[i].1 + p[i + 1].1) / 2.0);
                cmds.extend([2.0, p[i].0, p[i].1, mx, my]);
            }
            let (x, y) = p[p.len() - 1];
            cmds.extend([1.0, x, y, 0.0, 0.0]);
        }
        if close != 0 && !p.is_empty() {
            cmds.extend([3.0, 0.0, 0.0, 0.0, 0.0]);
        }
        let count = (cmds.len() / 5) as i32;
        let cmds = Box::into_raw(cmds.into_boxed_slice()) as *mut f32;
        Box::into_raw(Box::new(McPath { count, cmds }))
    })
}

/// # Safety
/// `p` 为 null 或 mc_path 的结果，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn mc_free_path(p: *mut McPath) {
    if p.is_null() {
        return;
    }
    let path = Box::from_raw(p);
    drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(path.cmds, path.count as usize * 5)));
}

/// 指定颜色抠图：与 (r, g, b) 的最大通道差不超过 tol 的像素变透明，其余原样保留；kept 为 alpha>0 的像素数。
///
/// # Safety
/// `src` 为 null 或指向 w*h*4 字节。
#[no_mangle]
pub unsafe extern "C" fn mc_color_cut(src: *const u8, w: i32, h: i32, r: i32, g: i32, b: i32, tol: f32) -> *mut McCut {
    if src.is_null() || w <= 0 || h <= 0 {
        return std::ptr::null_mut();
    }
    let (w, h) = (w as usize, h as usize);
    let px = std::slice::from_raw_parts(src, w * h * 4);
    guard(std::ptr::null_mut, || {
        let mut out = px.to_vec();
        for p in out.chunks_exact_mut(4) {
            if diff(p, r, g, b) as f32 <= tol {
                p.fill(0);
            }
        }
        let kept = alpha_kept(&out);
        cut(w, h, out, kept)
    })
}

/// # Safety
/// `p` 为 null 或 mc_color_cut 的结果，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn mc_free_cut(p: *mut McCut) {
    cut_free(p)
}

/// alpha>0 的像素数。
///
/// # Safety
/// `src` 为 null 或指向 px*4 字节。
#[no_mangle]
pub unsafe extern "C" fn mc_alpha_kept(src: *const u8, px: i32) -> i32 {
    if src.is_null() || px <= 0 {
        return 0;
    }
    alpha_kept(std::slice::from_raw_parts(src, px as usize * 4)) as i32
}
