//! 九宫格（np_*）：标记检测与解析、单图渲染、按拉伸段缩放预览、生成带 1px 标记边框的 .9.png，
//! 以及拉伸段 / 内边距 / 目标尺寸的规则。
//! 输入是直通 alpha 的 BGRA32（stride = w*4）；图像结果为 NpCanvas { w, h, data }（预乘 BGRA，
//! 用 np_free 释放），字节结果为 NpBlob（用 np_free_blob 释放）；参数无效时返回 null。
//! 拉伸段为半开区间 [a, b)，坐标不含 1px 边框。

use crate::ffi::{blob, blob_free, guard, Blob};

/// C# 侧 `NpCanvas { uint Width; uint Height; IntPtr Data; }`，Data 为 w*h*4 字节预乘 BGRA。
#[repr(C)]
pub struct Canvas {
    w: u32,
    h: u32,
    data: *mut u8,
}

/// C# 侧 `NpSeg { int A; int B; }`。
#[repr(C)]
#[derive(Clone, Copy)]
pub struct Seg {
    a: i32,
    b: i32,
}

/// 预乘 BGRA 浮点像素图。
pub(crate) struct Px {
    pub w: usize,
    pub h: usize,
    pub px: Vec<[f32; 4]>,
}

impl Px {
    pub fn new(w: usize, h: usize, fill: [f32; 4]) -> Px {
        Px { w, h, px: vec![fill; w * h] }
    }

    /// 取直通 BGRA 源图中 (x, y, w, h) 一块并预乘。
    pub fn from_bgra(src: &[u8], sw: usize, x: usize, y: usize, w: usize, h: usize) -> Px {
        let mut px = Vec::with_capacity(w * h);
        for row in y..y + h {
            for p in src[(row * sw + x) * 4..(row * sw + x + w) * 4].chunks_exact(4) {
                let a = p[3] as f32;
                px.push([p[0] as f32 * a / 255.0, p[1] as f32 * a / 255.0, p[2] as f32 * a / 255.0, a]);
            }
        }
        Px { w, h, px }
    }

    /// 按每个输出列 / 行对应的源区间重采样（可分离：先横后纵）。
    pub fn resample(&self, xs: &[(f32, f32)], ys: &[(f32, f32)]) -> Px {
        let (wx, wy) = (weights(xs, self.w), weights(ys, self.h));
        let mut tmp = Px::new(xs.len(), self.h, [0.0; 4]);
        for y in 0..self.h {
            for (x, ws) in wx.iter().enumerate() {
                tmp.px[y * tmp.w + x] = mix(ws.iter().map(|&(i, k)| (self.px[y * self.w + i], k)));
            }
        }
        let mut out = Px::new(xs.len(), ys.len(), [0.0; 4]);
        for (y, ws) in wy.iter().enumerate() {
            for x in 0..out.w {
                out.px[y * out.w + x] = mix(ws.iter().map(|&(i, k)| (tmp.px[i * tmp.w + x], k)));
            }
        }
        out
    }

    /// 源图按 source-over 叠到 (x, y)。
    pub fn draw(&mut self, src: &Px, x: usize, y: usize) {
        for row in 0..src.h.min(self.h.saturating_sub(y)) {
            for col in 0..src.w.min(self.w.saturating_sub(x)) {
                let s = src.px[row * src.w + col];
                let d = &mut self.px[(y + row) * self.w + x + col];
                let k = 1.0 - s[3] / 255.0;
                *d = [s[0] + d[0] * k, s[1] + d[1] * k, s[2] + d[2] * k, s[3] + d[3] * k];
            }
        }
    }

    pub fn set(&mut self, x: usize, y: usize, c: [f32; 4]) {
        if x < self.w && y < self.h {
            self.px[y * self.w + x] = c;
        }
    }

    pub fn bytes(&self) -> Vec<u8> {
        self.px.iter().flat_map(|p| p.map(|v| v.round().clamp(0.0, 255.0) as u8)).collect()
    }
}

fn mix(it: impl Iterator<Item = ([f32; 4], f32)>) -> [f32; 4] {
    let mut o = [0.0f32; 4];
    for (p, k) in it {
        for c in 0..4 {
            o[c] += p[c] * k;
        }
    }
    o
}

/// 源区间 [s0, s1) → (源下标, 权重)：不足 1 像素时按中心双线性取样，否则按覆盖面积平均。
fn weights(iv: &[(f32, f32)], n: usize) -> Vec<Vec<(usize, f32)>> {
    let last = n.saturating_sub(1);
    iv.iter()
        .map(|&(s0, s1)| {
            if s1 - s0 <= 1.0 {
                let c = ((s0 + s1) / 2.0 - 0.5).clamp(0.0, last as f32);
                let i = c.floor() as usize;
                let f = c - i as f32;
                vec![(i, 1.0 - f), ((i + 1).min(last), f)]
            } else {
                let mut ws: Vec<(usize, f32)> = (s0.floor() as usize..(s1.ceil() as usize).min(n))
                    .map(|k| (k, s1.min(k as f32 + 1.0) - s0.max(k as f32)))
                    .filter(|&(_, w)| w > 0.0)
                    .collect();
                let sum: f32 = ws.iter().map(|w| w.1).sum();
                ws.iter_mut().for_each(|w| w.1 /= sum);
                ws
            }
        })
        .collect()
}

/// 一条轴的分段：源 [s0, s0+sl) 画到目标 [d0, d0+dl)。
#[derive(Clone, Copy)]
pub(crate) struct Part {
    s0: f32,
    sl: f32,
    d0: f32,
    dl: f32,
}

/// 源轴长 len、拉伸段 runs，排成目标长 dst：固定段保持原长（放不下时等比压缩），拉伸段按各自长度
/// 分掉余下的长度。没有拉伸段时整条轴等比缩放。
pub(crate) fn layout(len: usize, runs: &[(usize, usize)], dst: f32) -> Vec<Part> {
    let mut rs: Vec<(usize, usize)> = runs.iter().map(|&(a, b)| (a.min(len), b.min(len))).filter(|r| r.1 > r.0).collect();
    rs.sort();
    if rs.is_empty() {
        rs.push((0, len));
    }
    let mut spans: Vec<(usize, usize, bool)> = Vec::new();
    let mut cur = 0;
    for (a, b) in rs {
        let a = a.max(cur);
        if b <= a {
            continue;
        }
        if a > cur {
            spans.push((cur, a, false));
        }
        spans.push((a, b, true));
        cur = b;
    }
    if cur < len {
        spans.push((cur, len, false));
    }
    let fixed: usize = spans.iter().filter(|s| !s.2).map(|s| s.1 - s.0).sum();
    let stretch = (len - fixed) as f32;
    let (fk, sk) = if dst >= fixed as f32 { (1.0, (dst - fixed as f32) / stretch) } else { (dst / fixed as f32, 0.0) };
    let mut d0 = 0.0;
    spans
        .into_iter()
        .map(|(a, b, s)| {
            let sl = (b - a) as f32;
            let dl = sl * if s { sk } else { fk };
            let p = Part { s0: a as f32, sl, d0, dl };
            d0 += dl;
            p
        })
        .collect()
}

fn to_src(parts: &[Part], d: f32) -> f32 {
    for p in parts {
        if p.dl > 0.0 && d < p.d0 + p.dl {
            return p.s0 + (d - p.d0).max(0.0) * p.sl / p.dl;
        }
    }
    parts.last().map_or(0.0, |p| p.s0 + p.sl)
}

/// 源坐标（像素边）→ 目标坐标。
pub(crate) fn to_dst(parts: &[Part], s: f32) -> f32 {
    for p in parts {
        if s < p.s0 + p.sl {
            return p.d0 + (s - p.s0).max(0.0) * p.dl / p.sl;
        }
    }
    parts.last().map_or(0.0, |p| p.d0 + p.dl)
}

/// 输出 out 个像素铺满目标长 dst 时，每个像素对应的源区间。
pub(crate) fn intervals(parts: &[Part], dst: f32, out: usize) -> Vec<(f32, f32)> {
    let k = dst / out as f32;
    (0..out).map(|i| (to_src(parts, i as f32 * k), to_src(parts, (i + 1) as f32 * k))).collect()
}

/// 标记数组中连续非零的区段。
pub(crate) fn runs(marks: &[bool]) -> Vec<(usize, usize)> {
    let mut out = Vec::new();
    let mut start = None;
    for (i, &m) in marks.iter().chain([false].iter()).enumerate() {
        match (m, start) {
            (true, None) => start = Some(i),
            (false, Some(a)) => {
                out.push((a, i));
                start = None;
            }
            _ => {}
        }
    }
    out
}

/// 源区段经 f 映射后的目标区段（至少 1 像素）。
pub(crate) fn map_run(f: impl Fn(f32) -> f32, (a, b): (usize, usize)) -> (usize, usize) {
    let x0 = f(a as f32).round().max(0.0) as usize;
    (x0, (f(b as f32).round() as usize).max(x0 + 1))
}

pub(crate) const BLACK: [f32; 4] = [0.0, 0.0, 0.0, 255.0];

/// 在 (w+2)×(h+2) 的画布中央放 content，四边按区段画黑色标记（上 / 左拉伸，下 / 右内容区）。
pub(crate) fn bordered(content: &Px, edges: [&[(usize, usize)]; 4]) -> Px {
    let (w, h) = (content.w, content.h);
    let mut out = Px::new(w + 2, h + 2, [0.0; 4]);
    out.draw(content, 1, 1);
    for (e, rs) in edges.iter().enumerate() {
        for &(a, b) in rs.iter() {
            let lim = if e % 2 == 0 { w } else { h };
            for i in a.min(lim)..b.min(lim) {
                match e {
                    0 => out.set(i + 1, 0, BLACK),
                    1 => out.set(0, i + 1, BLACK),
                    2 => out.set(i + 1, h + 1, BLACK),
                    _ => out.set(w + 1, i + 1, BLACK),
                }
            }
        }
    }
    out
}

/// 标记像素：不透明度过半的深色像素。
pub(crate) fn is_mark(p: &[u8]) -> bool {
    p[3] >= 128 && p[0] < 128 && p[1] < 128 && p[2] < 128
}

/// 四条边框（不含角）的标记：上、左、下、右，长度 w-2、h-2、w-2、h-2。
pub(crate) fn border_marks(px: &[u8], w: usize, h: usize) -> [Vec<bool>; 4] {
    let at = |x: usize, y: usize| is_mark(&px[(y * w + x) * 4..(y * w + x) * 4 + 4]);
    [
        (1..w - 1).map(|x| at(x, 0)).collect(),
        (1..h - 1).map(|y| at(0, y)).collect(),
        (1..w - 1).map(|x| at(x, h - 1)).collect(),
        (1..h - 1).map(|y| at(w - 1, y)).collect(),
    ]
}

pub(crate) fn canvas(p: &Px) -> *mut Canvas {
    let data = Box::into_raw(p.bytes().into_boxed_slice()) as *mut u8;
    Box::into_raw(Box::new(Canvas { w: p.w as u32, h: p.h as u32, data }))
}

/// # Safety
/// `src` 为 null，或指向至少 w*h*4 字节。
unsafe fn source<'a>(src: *const u8, w: u32, h: u32) -> Option<&'a [u8]> {
    let n = (w as usize).checked_mul(h as usize)?.checked_mul(4)?;
    if src.is_null() || n == 0 {
        return None;
    }
    Some(std::slice::from_raw_parts(src, n))
}

/// # Safety
/// `p` 为 null，或指向至少 n 个 NpSeg。
unsafe fn seg_runs(p: *const Seg, n: i32) -> Vec<(usize, usize)> {
    if p.is_null() || n <= 0 {
        return Vec::new();
    }
    std::slice::from_raw_parts(p, n as usize).iter().map(|s| (s.a.max(0) as usize, s.b.max(0) as usize)).collect()
}

/// 边框标记检测：结果为 上(w-2) 左(h-2) 下(w-2) 右(h-2) 的 0/1 字节；边框上没有任何标记时返回 null。
///
/// # Safety
/// `src` 为 null，或指向至少 w*h*4 字节。
#[no_mangle]
pub unsafe extern "C" fn np_detect(src: *const u8, w: u32, h: u32) -> *mut Blob {
    let px = match source(src, w, h) {
        Some(px) if w >= 3 && h >= 3 => px,
        _ => return std::ptr::null_mut(),
    };
    guard(std::ptr::null_mut, || {
        let marks = border_marks(px, w as usize, h as usize);
        if !marks.iter().flatten().any(|&m| m) {
            return std::ptr::null_mut();
        }
        blob(marks.iter().flatten().map(|&m| m as u8).collect())
    })
}

/// 解析 .9.png：结果为 i32 序列
/// `[baseW, baseH, padL, padR, padT, padB, hn, (a, b)×hn, vn, (a, b)×vn]`（小端），
/// baseW/baseH 为去掉边框后的尺寸；内边距取下 / 右边标记之外的长度，没有标记时为 0。
///
/// # Safety
/// `src` 为 null，或指向至少 w*h*4 字节。
#[no_mangle]
pub unsafe extern "C" fn np_parse(src: *const u8, w: u32, h: u32) -> *mut Blob {
    let px = match source(src, w, h) {
        Some(px) if w >= 3 && h >= 3 => px,
        _ => return std::ptr::null_mut(),
    };
    guard(std::ptr::null_mut, || {
        let (bw, bh) = (w as usize - 2, h as usize - 2);
        let [top, left, bottom, right] = border_marks(px, w as usize, h as usize);
        let pad = |rs: Vec<(usize, usize)>, len: usize| match (rs.first(), rs.last()) {
            (Some(f), Some(l)) => [f.0, len - l.1],
            _ => [0, 0],
        };
        let mut v: Vec<usize> = vec![bw, bh];
        v.extend(pad(runs(&bottom), bw));
        v.extend(pad(runs(&right), bh));
        for rs in [runs(&top), runs(&left)] {
            v.push(rs.len());
            v.extend(rs.iter().flat_map(|r| [r.0, r.1]));
        }
        blob(v.iter().flat_map(|&n| (n as i32).to_le_bytes()).collect())
    })
}

/// 单图渲染成 tw×th。nine=1：源图带 1px 边框，top/left（w-2、h-2 字节，非 0 为拉伸）决定拉伸区；
/// nine=0：整图四边 inset 固定，中部拉伸。withBorder=1 时外加 1px 标记边框（输出 (tw+2)×(th+2)），
/// 下 / 右标记按 bottom/right（九宫格模式）映射到新尺寸。
///
/// # Safety
/// `src` 指向 sw*sh*4 字节；nine=1 时 top/bottom 为 null 或指向 sw-2 字节，left/right 为 null 或指向 sh-2 字节。
#[no_mangle]
pub unsafe extern "C" fn np_render_single(
    src: *const u8, sw: u32, sh: u32, nine: i32, top: *const u8, left: *const u8, bottom: *const u8, right: *const u8,
    inset_l: i32, inset_r: i32, inset_t: i32, inset_b: i32, tw: i32, th: i32, with_border: i32,
) -> *mut Canvas {
    let px = match source(src, sw, sh) {
        Some(px) if tw > 0 && th > 0 && (nine == 0 || (sw >= 3 && sh >= 3)) => px,
        _ => return std::ptr::null_mut(),
    };
    let marks = |p: *const u8, n: usize| -> Vec<bool> {
        if p.is_null() { Vec::new() } else { std::slice::from_raw_parts(p, n).iter().map(|&m| m != 0).collect() }
    };
    let (sw, sh) = (sw as usize, sh as usize);
    let edges = if nine != 0 {
        [marks(top, sw - 2), marks(left, sh - 2), marks(bottom, sw - 2), marks(right, sh - 2)].map(|m| runs(&m))
    } else {
        let a = (inset_l.max(0) as usize).min(sw - 1);
        let b = (inset_r.max(0) as usize).min(sw - a - 1);
        let c = (inset_t.max(0) as usize).min(sh - 1);
        let d = (inset_b.max(0) as usize).min(sh - c - 1);
        [vec![(a, sw - b)], vec![(c, sh - d)], Vec::new(), Vec::new()]
    };
    guard(std::ptr::null_mut, || {
        let o = if nine != 0 { 1 } else { 0 };
        let (cw, ch) = (sw - 2 * o, sh - 2 * o);
        let img = Px::from_bgra(px, sw, o, o, cw, ch);
        let (tw, th) = (tw as usize, th as usize);
        let hx = layout(cw, &edges[0], tw as f32);
        let vy = layout(ch, &edges[1], th as f32);
        let out = img.resample(&intervals(&hx, tw as f32, tw), &intervals(&vy, th as f32, th));
        if with_border == 0 {
            return canvas(&out);
        }
        let mapped: Vec<Vec<(usize, usize)>> = edges
            .iter()
            .enumerate()
            .map(|(e, rs)| rs.iter().map(|&r| map_run(|s| to_dst(if e % 2 == 0 { &hx } else { &vy }, s), r)).collect())
            .collect();
        canvas(&bordered(&out, [&mapped[0], &mapped[1], &mapped[2], &mapped[3]]))
    })
}

/// 普通图按拉伸段排成 dstW×dstH，再整体缩放 fit 倍输出（预览用）。
///
/// # Safety
/// `src` 指向 sw*sh*4 字节；hsegs/vsegs 为 null 或指向 hn/vn 个 NpSeg。
#[no_mangle]
pub unsafe extern "C" fn np_nineslice(
    src: *const u8, sw: u32, sh: u32, hsegs: *const Seg, hn: i32, vsegs: *const Seg, vn: i32, dst_w: i32, dst_h: i32,
    fit: f64,
) -> *mut Canvas {
    let px = match source(src, sw, sh) {
        Some(px) if dst_w > 0 && dst_h > 0 && fit > 0.0 => px,
        _ => return std::ptr::null_mut(),
    };
    let (hr, vr) = (seg_runs(hsegs, hn), seg_runs(vsegs, vn));
    guard(std::ptr::null_mut, || {
        let img = Px::from_bgra(px, sw as usize, 0, 0, sw as usize, sh as usize);
        let ow = ((dst_w as f64 * fit).round() as usize).max(1);
        let oh = ((dst_h as f64 * fit).round() as usize).max(1);
        let hx = layout(sw as usize, &hr, dst_w as f32);
        let vy = layout(sh as usize, &vr, dst_h as f32);
        canvas(&img.resample(&intervals(&hx, dst_w as f32, ow), &intervals(&vy, dst_h as f32, oh)))
    })
}

/// 生成 .9.png：图按 exportScale 缩放（四舍五入、至少 1 像素），外加 1px 标记边框。拉伸段与内边距
/// 以 baseW×baseH 的基准图为准，按比例映射到本图。padMode 1：内容缩至 padValue% 居中；padMode 2：
/// 左右各留 padValue px，上下按同一缩放比例留白；标记随内容一起映射。
///
/// # Safety
/// `src` 指向 sw*sh*4 字节；hsegs/vsegs 为 null 或指向 hn/vn 个 NpSeg。
#[no_mangle]
pub unsafe extern "C" fn np_build(
    src: *const u8, sw: u32, sh: u32, base_w: i32, base_h: i32, hsegs: *const Seg, hn: i32, vsegs: *const Seg, vn: i32,
    pad_l: i32, pad_r: i32, pad_t: i32, pad_b: i32, export_scale: f64, pad_mode: i32, pad_value: f64,
) -> *mut Canvas {
    let px = match source(src, sw, sh) {
        Some(px) if base_w > 0 && base_h > 0 && export_scale > 0.0 => px,
        _ => return std::ptr::null_mut(),
    };
    let (hr, vr) = (seg_runs(hsegs, hn), seg_runs(vsegs, vn));
    guard(std::ptr::null_mut, || {
        let (sw, sh) = (sw as usize, sh as usize);
        let ow = ((sw as f64 * export_scale).round() as usize).max(1);
        let oh = ((sh as f64 * export_scale).round() as usize).max(1);
        let k = match pad_mode {
            1 => pad_value.clamp(1.0, 99.0) / 100.0,
            2 => ((ow as f64 - 2.0 * pad_value.max(0.0)) / ow as f64).max(1.0 / ow as f64),
            _ => 1.0,
        };
        let cw = ((ow as f64 * k).round() as usize).clamp(1, ow);
        let ch = ((oh as f64 * k).round() as usize).clamp(1, oh);
        let (ox, oy) = ((ow - cw) / 2, (oh - ch) / 2);
        let img = Px::from_bgra(px, sw, 0, 0, sw, sh);
        let (hx, vy) = (layout(sw, &[], cw as f32), layout(sh, &[], ch as f32));
        let mut out = Px::new(ow, oh, [0.0; 4]);
        out.draw(&img.resample(&intervals(&hx, cw as f32, cw), &intervals(&vy, ch as f32, ch)), ox, oy);
        let (bw, bh) = (base_w as usize, base_h as usize);
        let fx = |s: f32| ox as f32 + s * cw as f32 / bw as f32;
        let fy = |s: f32| oy as f32 + s * ch as f32 / bh as f32;
        let whole = |rs: Vec<(usize, usize)>, len: usize| if rs.is_empty() { vec![(0, len)] } else { rs };
        let top: Vec<_> = whole(hr, bw).into_iter().map(|r| map_run(fx, r)).collect();
        let left: Vec<_> = whole(vr, bh).into_iter().map(|r| map_run(fy, r)).collect();
        let (pl, pr) = (pad_l.max(0) as usize, pad_r.max(0) as usize);
        let (pt, pb) = (pad_t.max(0) as usize, pad_b.max(0) as usize);
        let bottom = [map_run(fx, (pl.min(bw - 1), bw.saturating_sub(pr).max(pl.min(bw - 1) + 1)))];
        let right = [map_run(fy, (pt.min(bh - 1), bh.saturating_sub(pb).max(pt.min(bh - 1) + 1)))];
        canvas(&bordered(&out, [&top, &left, &bottom, &right]))
    })
}

/// # Safety
/// `p` 为 null 或本模块返回的 canvas，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn np_free(p: *mut Canvas) {
    if p.is_null() {
        return;
    }
    let c = Box::from_raw(p);
    if !c.data.is_null() {
        drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(c.data, c.w as usize * c.h as usize * 4)));
    }
}

/// # Safety
/// `p` 为 null 或本模块返回的 blob，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn np_free_blob(p: *mut Blob) {
    blob_free(p)
}

/// 拉伸段就地夹回 1..total-1（total 不足 3 时为 0..total），每段至少 1 像素。total 无效返回 0（不改动）。
///
/// # Safety
/// `segs` 为 null，或指向至少 n 个 NpSeg。
#[no_mangle]
pub unsafe extern "C" fn np_clamp_segs(segs: *mut Seg, n: i32, total: i32) -> i32 {
    if segs.is_null() || n <= 0 || total <= 0 {
        return 0;
    }
    let (lo, hi) = if total >= 3 { (1, total - 1) } else { (0, total) };
    for s in std::slice::from_raw_parts_mut(segs, n as usize) {
        s.a = s.a.clamp(lo, hi - 1);
        s.b = s.b.clamp(s.a + 1, hi);
    }
    1
}

/// 内边距 [左, 右, 上, 下] 就地夹回图内：各不小于 0，左 + 右 ≤ w-1、上 + 下 ≤ h-1。尺寸无效返回 0。
///
/// # Safety
/// `pad` 为 null，或指向至少 4 个 i32。
#[no_mangle]
pub unsafe extern "C" fn np_clamp_pad(pad: *mut i32, w: i32, h: i32) -> i32 {
    if pad.is_null() || w <= 0 || h <= 0 {
        return 0;
    }
    let p = std::slice::from_raw_parts_mut(pad, 4);
    for (i, len) in [(0, w), (2, h)] {
        p[i] = p[i].clamp(0, len - 1);
        p[i + 1] = p[i + 1].clamp(0, len - 1 - p[i]);
    }
    1
}

fn pack(a: i64, b: i64) -> i64 {
    a << 32 | (b & 0xFFFF_FFFF)
}

/// 预览目标尺寸，打包为 (W << 32) | H：mode 0 纵向拉长（高 × mult），1 横向拉宽（宽 × mult），
/// 其余等比放大；四舍五入，至少 1。
#[no_mangle]
pub extern "C" fn np_target_size(w: i32, h: i32, mode: i32, mult: f64) -> i64 {
    let m = |v: i32| ((v as f64 * mult).round() as i64).max(1);
    match mode {
        0 => pack(w as i64, m(h)),
        1 => pack(m(w), h as i64),
        _ => pack(m(w), m(h)),
    }
}

/// 初始拉伸段：长度的中间一半 [len/4, 3len/4)，至少 1 像素；打包为 (A << 32) | B。
#[no_mangle]
pub extern "C" fn np_init_seg(len: i32) -> i64 {
    let a = (len as f64 * 0.25).round() as i64;
    let b = ((len as f64 * 0.75).round() as i64).max(a + 1);
    pack(a, b)
}
