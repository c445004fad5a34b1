//! 读图（PNG/JPEG/BMP/GIF/TIFF 走 image crate，WebP 走 libwebp）与 PNG 写出。

use std::io::Read;
use std::path::Path;

use crate::webp;

/// 直通（非预乘）RGBA8 图像。
pub struct Rgba {
    pub w: u32,
    pub h: u32,
    pub px: Vec<u8>,
}

impl Rgba {
    pub fn opaque(&self) -> bool {
        self.px.chunks_exact(4).all(|p| p[3] == 255)
    }
}

fn name(p: &Path) -> String {
    p.file_name().map(|n| n.to_string_lossy().into_owned()).unwrap_or_else(|| p.display().to_string())
}

pub fn load(path: &Path) -> Result<Rgba, String> {
    let bytes = std::fs::read(path).map_err(|e| format!("读取 {} 失败：{e}", name(path)))?;
    if webp::is_webp(&bytes) {
        let (w, h, px) = webp::decode(&bytes).ok_or_else(|| format!("无法解码 {}（动画 WebP 或文件损坏）", name(path)))?;
        return Ok(Rgba { w, h, px });
    }
    let img = image::load_from_memory(&bytes).map_err(|e| format!("无法解码 {}：{e}", name(path)))?.into_rgba8();
    Ok(Rgba { w: img.width(), h: img.height(), px: img.into_raw() })
}

/// 只读文件头取宽高；读不出来返回 None。
pub fn probe(path: &Path) -> Option<(u32, u32)> {
    let mut head = [0u8; 12];
    std::fs::File::open(path).ok()?.read_exact(&mut head).ok()?;
    if webp::is_webp(&head) {
        return webp::size(&std::fs::read(path).ok()?);
    }
    image::io::Reader::open(path).ok()?.with_guessed_format().ok()?.into_dimensions().ok()
}

fn encoder<'a>(buf: &'a mut Vec<u8>, w: u32, h: u32, color: png::ColorType, depth: png::BitDepth) -> png::Encoder<'a, &'a mut Vec<u8>> {
    let mut e = png::Encoder::new(buf, w, h);
    e.set_color(color);
    e.set_depth(depth);
    e.set_compression(png::Compression::Best);
    e
}

/// 调色板 PNG：不超过 16 色时按 1/2/4 位打包，tRNS 只写到最后一个非不透明项。
pub fn png_indexed(w: u32, h: u32, palette: &[[u8; 4]], idx: &[u8]) -> Result<Vec<u8>, String> {
    let bits: usize = match palette.len() { 0..=2 => 1, 3..=4 => 2, 5..=16 => 4, _ => 8 };
    let data = if bits == 8 {
        idx.to_vec()
    } else {
        let per = 8 / bits;
        let row = (w as usize).div_ceil(per);
        let mut out = vec![0u8; row * h as usize];
        for (y, line) in idx.chunks_exact(w as usize).enumerate() {
            for (x, &i) in line.iter().enumerate() {
                out[y * row + x / per] |= i << (8 - bits * (x % per + 1));
            }
        }
        out
    };
    let plte: Vec<u8> = palette.iter().flat_map(|c| [c[0], c[1], c[2]]).collect();
    let trns: Vec<u8> = palette.iter().map(|c| c[3]).collect();
    let trns_len = trns.iter().rposition(|&a| a != 255).map_or(0, |i| i + 1);
    let depth = match bits { 1 => png::BitDepth::One, 2 => png::BitDepth::Two, 4 => png::BitDepth::Four, _ => png::BitDepth::Eight };
    let mut buf = Vec::new();
    let mut e = encoder(&mut buf, w, h, png::ColorType::Indexed, depth);
    e.set_palette(plte);
    if trns_len > 0 {
        e.set_trns(trns[..trns_len].to_vec());
    }
    e.set_filter(png::FilterType::NoFilter);
    write(e, &data)?;
    Ok(buf)
}

/// 真彩 PNG（全不透明时存 RGB）。
pub fn png_rgba(img: &Rgba) -> Result<Vec<u8>, String> {
    let mut buf = Vec::new();
    let opaque = img.opaque();
    let mut e = encoder(&mut buf, img.w, img.h, if opaque { png::ColorType::Rgb } else { png::ColorType::Rgba }, png::BitDepth::Eight);
    e.set_adaptive_filter(png::AdaptiveFilterType::Adaptive);
    if opaque { write(e, &rgb(&img.px))? } else { write(e, &img.px)? }
    Ok(buf)
}

fn write(e: png::Encoder<&mut Vec<u8>>, data: &[u8]) -> Result<(), String> {
    let err = |e: png::EncodingError| format!("PNG 编码失败：{e}");
    let mut w = e.write_header().map_err(err)?;
    w.write_image_data(data).map_err(err)?;
    w.finish().map_err(err)
}

/// RGBA8 → RGB8（丢弃 alpha）。
pub fn rgb(px: &[u8]) -> Vec<u8> {
    px.chunks_exact(4).flat_map(|p| [p[0], p[1], p[2]]).collect()
}
