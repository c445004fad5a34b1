//! 图片生成字体（ttf_*）：每张字符图按阈值取墨迹，沿像素边界描出轮廓（去掉面积过小的块、按容差化简），
//! 再写成 TrueType 文件（head、hhea、maxp、OS/2、name、cmap、loca、glyf、hmtx、post）。
//! 句柄由 ttf_new 创建、ttf_free 释放；ttf_build 的字节用 ttf_free_bytes、ttf_file_name 的文本用 ttf_free_string 释放。

use crate::ffi::{arg_string, guard};

struct Glyph {
    ch: u32,
    advance: u16,
    contours: Vec<Vec<(i32, i32)>>,
}

pub struct Builder {
    upm: i32,
    ascent: i32,
    descent: i32,
    margin: i32,
    threshold: i32,
    approx: f32,
    min_area: f32,
    glyphs: Vec<Glyph>,
    skipped: i32,
}

/// 新建字库句柄。upm 不为正或 ascent 不高于 descent 时返回 null。
#[no_mangle]
pub extern "C" fn ttf_new(upm: i32, ascent: i32, descent: i32, margin: i32, threshold: i32, approx: f32, min_area: f32) -> *mut Builder {
    if upm <= 0 || ascent <= descent {
        return std::ptr::null_mut();
    }
    let glyphs = Vec::new();
    Box::into_raw(Box::new(Builder { upm, ascent, descent, margin, threshold, approx, min_area, glyphs, skipped: 0 }))
}

/// 墨迹图：有透明像素（has_alpha 且 alpha 不全为 255）时按 alpha，否则按暗度（255 - 亮度），不低于阈值即为墨迹。
fn ink(rgba: &[u8], has_alpha: bool, threshold: i32) -> Vec<bool> {
    let by_alpha = has_alpha && rgba.chunks_exact(4).any(|p| p[3] < 255);
    rgba.chunks_exact(4)
        .map(|p| {
            let v = if by_alpha { p[3] as i32 } else { 255 - (p[0] as i32 * 299 + p[1] as i32 * 587 + p[2] as i32 * 114) / 1000 };
            v >= threshold
        })
        .collect()
}

/// 沿墨迹像素的边界走出闭合轮廓（图像坐标，y 向下），墨迹在行进方向右侧；只留拐点。
fn trace(ink: &[bool], w: usize, h: usize) -> Vec<Vec<(i32, i32)>> {
    let at = |x: i64, y: i64| x >= 0 && y >= 0 && (x as usize) < w && (y as usize) < h && ink[y as usize * w + x as usize];
    // 每个格点的出边方向位：0 东、1 南、2 西、3 北。
    let vw = w + 1;
    let mut out = vec![0u8; vw * (h + 1)];
    for y in 0..h as i64 {
        for x in 0..w as i64 {
            if !at(x, y) {
                continue;
            }
            let (xu, yu) = (x as usize, y as usize);
            if !at(x, y - 1) { out[yu * vw + xu] |= 1; }
            if !at(x + 1, y) { out[yu * vw + xu + 1] |= 2; }
            if !at(x, y + 1) { out[(yu + 1) * vw + xu + 1] |= 4; }
            if !at(x - 1, y) { out[(yu + 1) * vw + xu] |= 8; }
        }
    }
    const STEP: [(i64, i64); 4] = [(1, 0), (0, 1), (-1, 0), (0, -1)];
    let mut loops = Vec::new();
    for start in 0..out.len() {
        while out[start] != 0 {
            let (sx, sy) = ((start % vw) as i64, (start / vw) as i64);
            let (mut x, mut y) = (sx, sy);
            let mut d = out[start].trailing_zeros() as usize;
            let mut pts = Vec::new();
            let mut prev = usize::MAX;
            loop {
                let v = y as usize * vw + x as usize;
                // 斜对角相接处有两条出边：先右转，再直行，再左转。
                if prev != usize::MAX {
                    d = [(prev + 1) % 4, prev, (prev + 3) % 4].into_iter().find(|&k| out[v] & (1 << k) != 0).unwrap_or(d);
                }
                if d != prev {
                    pts.push((x as i32, y as i32));
                }
                out[v] &= !(1 << d);
                x += STEP[d].0;
                y += STEP[d].1;
                prev = d;
                if (x, y) == (sx, sy) {
                    break;
                }
            }
            // 起点若落在直边中间，它不是拐点。
            if pts.len() > 2 && d == out_dir(pts[0], pts[1]) {
                pts.remove(0);
            }
            loops.push(pts);
        }
    }
    loops
}

fn out_dir(a: (i32, i32), b: (i32, i32)) -> usize {
    match ((b.0 - a.0).signum(), (b.1 - a.1).signum()) {
        (1, _) => 0,
        (_, 1) => 1,
        (-1, _) => 2,
        _ => 3,
    }
}

fn area(p: &[(i32, i32)]) -> f64 {
    (0..p.len()).map(|i| {
        let (a, b) = (p[i], p[(i + 1) % p.len()]);
        a.0 as f64 * b.1 as f64 - b.0 as f64 * a.1 as f64
    }).sum::<f64>() / 2.0
}

/// Douglas–Peucker：保留 p[a]、p[b]，把两点间偏离弦超过 eps 的点递归留下。
fn dp(p: &[(i32, i32)], a: usize, b: usize, eps: f64, keep: &mut [bool]) {
    let ((ax, ay), (bx, by)) = ((p[a].0 as f64, p[a].1 as f64), (p[b].0 as f64, p[b].1 as f64));
    let len = ((bx - ax).powi(2) + (by - ay).powi(2)).sqrt().max(1e-9);
    let mut best = (0.0, 0);
    for i in a + 1..b {
        let dist = ((bx - ax) * (ay - p[i].1 as f64) - (ax - p[i].0 as f64) * (by - ay)).abs() / len;
        if dist > best.0 {
            best = (dist, i);
        }
    }
    if best.0 > eps {
        keep[best.1] = true;
        dp(p, a, best.1, eps, keep);
        dp(p, best.1, b, eps, keep);
    }
}

/// 闭合轮廓化简：从 0 号点和离它最远的点切成两段分别化简。
fn simplify(p: &[(i32, i32)], eps: f64) -> Vec<(i32, i32)> {
    if eps <= 0.0 || p.len() < 4 {
        return p.to_vec();
    }
    let far = (1..p.len()).max_by_key(|&i| (p[i].0 - p[0].0).pow(2) + (p[i].1 - p[0].1).pow(2)).unwrap_or(0);
    let mut ring = p.to_vec();
    ring.push(p[0]);
    let mut keep = vec![false; ring.len()];
    keep[0] = true;
    keep[far] = true;
    dp(&ring, 0, far, eps, &mut keep);
    dp(&ring, far, p.len(), eps, &mut keep);
    (0..p.len()).filter(|&i| keep[i]).map(|i| p[i]).collect()
}

/// 加一张 w×h 的 RGBA 字模。返回描出的轮廓数；图里没有可用墨迹时记为跳过并返回 0；参数无效返回 -1。
/// 同一字符再加时替换前一张。
///
/// # Safety
/// `h` 为 `ttf_new` 返回的句柄；`rgba` 为 null，或指向至少 w*ht*4 字节。
#[no_mangle]
pub unsafe extern "C" fn ttf_add(h: *mut Builder, ch: u32, rgba: *const u8, w: i32, ht: i32, has_alpha: i32) -> i32 {
    if h.is_null() || rgba.is_null() || w <= 0 || ht <= 0 || char::from_u32(ch).is_none() {
        return -1;
    }
    let b = &mut *h;
    let (wu, hu) = (w as usize, ht as usize);
    let px = std::slice::from_raw_parts(rgba, wu * hu * 4);
    guard(|| -1, || {
        let mask = ink(px, has_alpha != 0, b.threshold);
        let min_area = b.min_area as f64;
        let eps = b.approx as f64;
        let traced: Vec<_> = trace(&mask, wu, hu)
            .into_iter()
            .filter(|c| area(c).abs() >= min_area)
            .map(|c| simplify(&c, eps))
            .filter(|c| c.len() >= 3)
            .collect();
        if traced.is_empty() {
            b.skipped += 1;
            return 0;
        }
        // 整张图的高对应 ascent..descent 减去上下留白，宽按同一比例，左右各留 margin。
        let scale = (b.ascent - b.descent - 2 * b.margin).max(1) as f64 / ht as f64;
        let top = (b.ascent - b.margin) as f64;
        let contours: Vec<Vec<(i32, i32)>> = traced
            .iter()
            .map(|c| {
                let mut pts: Vec<(i32, i32)> = c.iter()
                    .map(|&(x, y)| ((b.margin as f64 + x as f64 * scale).round() as i32, (top - y as f64 * scale).round() as i32))
                    .collect();
                pts.dedup();
                pts
            })
            .filter(|c| c.len() >= 3)
            .collect();
        let advance = (w as f64 * scale + 2.0 * b.margin as f64).round().clamp(0.0, 65535.0) as u16;
        let n = contours.len() as i32;
        b.glyphs.retain(|g| g.ch != ch);
        b.glyphs.push(Glyph { ch, advance, contours });
        n
    })
}

/// 已收下的字形数。
///
/// # Safety
/// `h` 为 null 或 `ttf_new` 返回的句柄。
#[no_mangle]
pub unsafe extern "C" fn ttf_count(h: *mut Builder) -> i32 {
    if h.is_null() { 0 } else { (*h).glyphs.len() as i32 }
}

/// 因没有墨迹而跳过的字模数。
///
/// # Safety
/// 同 `ttf_count`。
#[no_mangle]
pub unsafe extern "C" fn ttf_skipped(h: *mut Builder) -> i32 {
    if h.is_null() { 0 } else { (*h).skipped }
}

fn be16(o: &mut Vec<u8>, v: i32) {
    o.extend_from_slice(&(v as u16).to_be_bytes());
}

fn be32(o: &mut Vec<u8>, v: u32) {
    o.extend_from_slice(&v.to_be_bytes());
}

fn checksum(t: &[u8]) -> u32 {
    t.chunks(4).fold(0u32, |s, c| {
        let mut w = [0u8; 4];
        w[..c.len()].copy_from_slice(c);
        s.wrapping_add(u32::from_be_bytes(w))
    })
}

/// (searchRange, entrySelector, rangeShift)，unit 为每项字节数。
fn search(n: usize, unit: usize) -> (i32, i32, i32) {
    let mut sel = 0;
    while (2usize << sel) <= n {
        sel += 1;
    }
    let range = (1usize << sel) * unit;
    (range as i32, sel, (n * unit - range) as i32)
}

/// PostScript 名只留 ASCII 字母数字与 - _。
fn ps_name(family: &str) -> String {
    let s: String = family.chars().filter(|c| c.is_ascii_alphanumeric() || *c == '-' || *c == '_').take(60).collect();
    if s.is_empty() { "ImageFont".into() } else { s }
}

fn font_bytes(b: &Builder, family: &str) -> Vec<u8> {
    let mut glyphs: Vec<&Glyph> = b.glyphs.iter().collect();
    glyphs.sort_by_key(|g| g.ch);
    let num = glyphs.len() + 1;
    let notdef_adv = (b.upm / 2) as u16;

    // glyf / loca / hmtx
    let (mut glyf, mut loca, mut hmtx) = (Vec::new(), Vec::new(), Vec::new());
    let (mut max_pts, mut max_cont) = (0usize, 0usize);
    let (mut bx0, mut by0, mut bx1, mut by1) = (i32::MAX, i32::MAX, i32::MIN, i32::MIN);
    let (mut min_lsb, mut min_rsb, mut max_ext, mut adv_max) = (i32::MAX, i32::MAX, i32::MIN, notdef_adv as i32);
    be32(&mut loca, 0);
    be32(&mut loca, 0); // .notdef 为空字形
    be16(&mut hmtx, notdef_adv as i32);
    be16(&mut hmtx, 0);
    for g in &glyphs {
        let all = g.contours.iter().flatten();
        let x0 = all.clone().map(|p| p.0).min().unwrap_or(0);
        let x1 = all.clone().map(|p| p.0).max().unwrap_or(0);
        let y0 = all.clone().map(|p| p.1).min().unwrap_or(0);
        let y1 = all.clone().map(|p| p.1).max().unwrap_or(0);
        (bx0, by0, bx1, by1) = (bx0.min(x0), by0.min(y0), bx1.max(x1), by1.max(y1));
        (min_lsb, min_rsb, max_ext) = (min_lsb.min(x0), min_rsb.min(g.advance as i32 - x1), max_ext.max(x1));
        adv_max = adv_max.max(g.advance as i32);
        let npts: usize = g.contours.iter().map(Vec::len).sum();
        (max_pts, max_cont) = (max_pts.max(npts), max_cont.max(g.contours.len()));

        be16(&mut glyf, g.contours.len() as i32);
        for v in [x0, y0, x1, y1] {
            be16(&mut glyf, v);
        }
        let mut end = 0;
        for c in &g.contours {
            end += c.len();
            be16(&mut glyf, end as i32 - 1);
        }
        be16(&mut glyf, 0); // 无指令
        glyf.extend(std::iter::repeat(1u8).take(npts)); // 全部在曲线上，坐标为 16 位差值
        let (mut px, mut py) = (0, 0);
        let pts: Vec<(i32, i32)> = g.contours.iter().flatten().copied().collect();
        for &(x, _) in &pts {
            be16(&mut glyf, x - px);
            px = x;
        }
        for &(_, y) in &pts {
            be16(&mut glyf, y - py);
            py = y;
        }
        while glyf.len() % 4 != 0 {
            glyf.push(0);
        }
        be32(&mut loca, glyf.len() as u32);
        be16(&mut hmtx, g.advance as i32);
        be16(&mut hmtx, x0);
    }
    if glyphs.is_empty() {
        (bx0, by0, bx1, by1, min_lsb, min_rsb, max_ext) = (0, 0, 0, 0, 0, 0, 0);
    }

    let mut head = Vec::new();
    be32(&mut head, 0x0001_0000);
    be32(&mut head, 0x0001_0000);
    be32(&mut head, 0); // checkSumAdjustment，最后填
    be32(&mut head, 0x5F0F_3CF5);
    be16(&mut head, 0x000B);
    be16(&mut head, b.upm);
    let secs = std::time::SystemTime::now().duration_since(std::time::UNIX_EPOCH).map(|d| d.as_secs()).unwrap_or(0) + 2_082_844_800;
    head.extend_from_slice(&secs.to_be_bytes());
    head.extend_from_slice(&secs.to_be_bytes());
    for v in [bx0, by0, bx1, by1, 0, 8, 2, 1, 0] {
        be16(&mut head, v);
    }

    let mut hhea = Vec::new();
    be32(&mut hhea, 0x0001_0000);
    for v in [b.ascent, b.descent, 0, adv_max, min_lsb, min_rsb, max_ext, 1, 0, 0, 0, 0, 0, 0, 0, num as i32] {
        be16(&mut hhea, v);
    }

    let mut maxp = Vec::new();
    be32(&mut maxp, 0x0001_0000);
    for v in [num, max_pts, max_cont, 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0] {
        be16(&mut maxp, v as i32);
    }

    let first = glyphs.first().map_or(0, |g| g.ch.min(0xFFFF)) as i32;
    let last = glyphs.last().map_or(0, |g| g.ch.min(0xFFFF)) as i32;
    let avg = glyphs.iter().map(|g| g.advance as i32).sum::<i32>() / glyphs.len().max(1) as i32;
    let em = b.upm;
    let mut os2 = Vec::new();
    for v in [4, avg, 400, 5, 0, em * 65 / 100, em * 60 / 100, 0, em * 7 / 100, em * 65 / 100, em * 60 / 100, 0, em * 35 / 100, em / 20, em * 26 / 100, 0] {
        be16(&mut os2, v);
    }
    os2.extend_from_slice(&[0; 10]); // panose
    for _ in 0..4 {
        be32(&mut os2, 0);
    }
    os2.extend_from_slice(b"NONE");
    for v in [0x40, first, last, b.ascent, b.descent, 0, b.ascent.max(by1), (-b.descent).max(-by0)] {
        be16(&mut os2, v);
    }
    be32(&mut os2, 1);
    be32(&mut os2, 0);
    for v in [em / 2, em * 7 / 10, 0, 32, 0] {
        be16(&mut os2, v);
    }

    let ps = ps_name(family);
    let names = [(1, family.to_string()), (2, "Regular".into()), (3, format!("{family} Regular")), (4, family.to_string()), (5, "Version 1.000".into()), (6, ps)];
    let mut name = Vec::new();
    let mut strings = Vec::new();
    be16(&mut name, 0);
    be16(&mut name, names.len() as i32);
    be16(&mut name, 6 + 12 * names.len() as i32);
    for (id, s) in &names {
        let bytes: Vec<u8> = s.encode_utf16().flat_map(u16::to_be_bytes).take(0xFFF0).collect();
        for v in [3, 1, 0x409, *id, bytes.len() as i32, strings.len() as i32] {
            be16(&mut name, v);
        }
        strings.extend(bytes);
    }
    name.extend(strings);

    // cmap：格式 4（BMP，每字一段）与格式 12（全部）。
    let bmp: Vec<(i32, i32)> = glyphs.iter().enumerate().filter(|(_, g)| g.ch < 0xFFFF).map(|(i, g)| (g.ch as i32, i as i32 + 1)).collect();
    let seg = bmp.len() + 1;
    let (sr, es, rs) = search(seg, 2);
    let mut f4 = Vec::new();
    for v in [4, (16 + seg * 8) as i32, 0, seg as i32 * 2, sr, es, rs] {
        be16(&mut f4, v);
    }
    bmp.iter().for_each(|&(c, _)| be16(&mut f4, c));
    be16(&mut f4, 0xFFFF);
    be16(&mut f4, 0);
    bmp.iter().for_each(|&(c, _)| be16(&mut f4, c));
    be16(&mut f4, 0xFFFF);
    bmp.iter().for_each(|&(c, gid)| be16(&mut f4, (gid - c) & 0xFFFF));
    be16(&mut f4, 1);
    (0..seg).for_each(|_| be16(&mut f4, 0));
    let mut f12 = Vec::new();
    be16(&mut f12, 12);
    be16(&mut f12, 0);
    for v in [16 + 12 * glyphs.len() as u32, 0, glyphs.len() as u32] {
        be32(&mut f12, v);
    }
    for (i, g) in glyphs.iter().enumerate() {
        for v in [g.ch, g.ch, i as u32 + 1] {
            be32(&mut f12, v);
        }
    }
    let mut cmap = Vec::new();
    let (o4, o12) = (4 + 8 * 4, 4 + 8 * 4 + f4.len() as u32);
    be16(&mut cmap, 0);
    be16(&mut cmap, 4);
    for (p, e, o) in [(0, 3, o4), (0, 4, o12), (3, 1, o4), (3, 10, o12)] {
        be16(&mut cmap, p);
        be16(&mut cmap, e);
        be32(&mut cmap, o);
    }
    cmap.extend(f4);
    cmap.extend(f12);

    let mut post = Vec::new();
    be32(&mut post, 0x0003_0000);
    be32(&mut post, 0);
    be16(&mut post, -em / 10);
    be16(&mut post, em / 20);
    for _ in 0..5 {
        be32(&mut post, 0);
    }

    // 表目录按标签排序。
    let tables: [(&[u8; 4], Vec<u8>); 10] = [
        (b"OS/2", os2), (b"cmap", cmap), (b"glyf", glyf), (b"head", head), (b"hhea", hhea),
        (b"hmtx", hmtx), (b"loca", loca), (b"maxp", maxp), (b"name", name), (b"post", post),
    ];
    let (sr, es, rs) = search(tables.len(), 16);
    let mut font = Vec::new();
    be32(&mut font, 0x0001_0000);
    for v in [tables.len() as i32, sr, es, rs] {
        be16(&mut font, v);
    }
    let mut off = 12 + 16 * tables.len();
    let mut head_at = 0;
    for (tag, t) in &tables {
        if *tag == b"head" {
            head_at = off;
        }
        font.extend_from_slice(*tag);
        be32(&mut font, checksum(t));
        be32(&mut font, off as u32);
        be32(&mut font, t.len() as u32);
        off += t.len().div_ceil(4) * 4;
    }
    for (_, t) in &tables {
        font.extend_from_slice(t);
        font.resize(font.len().div_ceil(4) * 4, 0);
    }
    let adj = 0xB1B0_AFBAu32.wrapping_sub(checksum(&font));
    font[head_at + 8..head_at + 12].copy_from_slice(&adj.to_be_bytes());
    font
}

/// 写出 TTF 字节，长度写入 out_len；还没有字形时返回 null。family 为 UTF-16（family_len 个单元）。
///
/// # Safety
/// `h` 为 `ttf_new` 返回的句柄；`family` 为 null 或指向 family_len 个 u16；`out_len` 可写。
#[no_mangle]
pub unsafe extern "C" fn ttf_build(h: *mut Builder, family: *const u16, family_len: u32, out_len: *mut u32) -> *mut u8 {
    if !out_len.is_null() {
        *out_len = 0;
    }
    if h.is_null() || out_len.is_null() || (*h).glyphs.is_empty() {
        return std::ptr::null_mut();
    }
    let fam = arg_string(family, family_len as i32);
    let fam = if fam.trim().is_empty() { "MyImageFont".to_string() } else { fam.trim().to_string() };
    guard(std::ptr::null_mut, || {
        let bytes = font_bytes(&*h, &fam).into_boxed_slice();
        *out_len = bytes.len() as u32;
        Box::into_raw(bytes) as *mut u8
    })
}

/// # Safety
/// `p` 为 null，或是 `ttf_build` 返回的指针，len 为当时的 out_len。
#[no_mangle]
pub unsafe extern "C" fn ttf_free_bytes(p: *mut u8, len: u32) {
    if !p.is_null() {
        drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(p, len as usize)));
    }
}

/// # Safety
/// `h` 为 null，或是 `ttf_new` 返回且尚未释放的句柄。
#[no_mangle]
pub unsafe extern "C" fn ttf_free(h: *mut Builder) {
    if !h.is_null() {
        drop(Box::from_raw(h));
    }
}

/// 字体的建议文件名：「家族名.ttf」，文件名里不能用的字符换成 _；家族名为空时用 MyImageFont。
///
/// # Safety
/// `family` 为 null 或指向 family_len 个 u16；`out_len` 可写。
#[no_mangle]
pub unsafe extern "C" fn ttf_file_name(family: *const u16, family_len: u32, out_len: *mut u32) -> *mut u16 {
    if out_len.is_null() {
        return std::ptr::null_mut();
    }
    let fam = arg_string(family, family_len as i32);
    let stem: String = fam.trim().chars().map(|c| if c.is_control() || "\\/:*?\"<>|".contains(c) { '_' } else { c }).collect();
    let stem = stem.trim_end_matches(|c| c == '.' || c == ' ');
    let text = format!("{}.ttf", if stem.is_empty() { "MyImageFont" } else { stem });
    let v: Box<[u16]> = text.encode_utf16().collect();
    *out_len = v.len() as u32;
    Box::into_raw(v) as *mut u16
}

/// # Safety
/// `p` 为 null，或是 `ttf_file_name` 返回的指针，len 为当时的 out_len。
#[no_mangle]
pub unsafe extern "C" fn ttf_free_string(p: *mut u16, len: u32) {
    if !p.is_null() {
        drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(p, len as usize)));
    }
}
