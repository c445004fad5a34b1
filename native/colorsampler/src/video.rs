//! 视频工具的命令行与计算（fv_* 信息、vf_* 抽帧、vc_* 截取、vw_* 延长、vcp_* 压缩）。
//! ffmpeg / ffprobe 由 C# 侧运行，这里只算时间点与帧号、拼参数、整理 ffprobe 输出。
//!
//! 文本结果为堆上的 UTF-16（长度即字数，经 out_len 交回），用各自的 *_free_string(p, len) 释放；
//! 参数逐个以 '\n' 连接，表格为「名称\t值」行；'!' 开头为错误文案，null 表示「没有」。
//! 帧号从 1 起；第 i 帧的起点为 (i-1)/fps。vcp_args 例外，按 MediaCore 的约定交回 RsString。

use std::collections::{BTreeSet, HashMap};
use std::path::Path;

use crate::ffi::{arg_string, guard, rs_string, rs_string_free, RsString};

// ── 公共 ───────────────────────────────────────────────────────────────

/// 运行 f，把结果装成 UTF-16 交回；None、空文本或 panic 都给 null 与 0。
unsafe fn answer(out_len: *mut u32, f: impl FnOnce() -> Option<String>) -> *mut u16 {
    if !out_len.is_null() {
        *out_len = 0;
    }
    let text = guard(|| None, f).unwrap_or_default();
    if text.is_empty() {
        return std::ptr::null_mut();
    }
    let b: Box<[u16]> = text.encode_utf16().collect();
    if !out_len.is_null() {
        *out_len = b.len() as u32;
    }
    Box::into_raw(b) as *mut u16
}

/// 释放 answer 交回的文本。
unsafe fn free_text(p: *mut u16, len: u32) {
    if !p.is_null() {
        drop(Box::from_raw(std::ptr::slice_from_raw_parts_mut(p, len as usize)));
    }
}

unsafe fn arg(p: *const u16, len: u32) -> String {
    arg_string(p, len as i32)
}

fn plan_text(r: Result<String, String>) -> Option<String> {
    Some(r.unwrap_or_else(|e| format!("!{e}")))
}

/// 交给 ffmpeg -ss 的时间：向下取到毫秒，使解出的正是落在这个时间点上的那一帧（fps 低于 1000）。
fn seek(t: f64) -> String {
    format!("{:.3}", (t.max(0.0) * 1000.0 + 1e-6).floor() / 1000.0)
}

/// 去掉小数末尾的 0：29.970030 → 29.97003，25.000000 → 25。
fn num(x: f64, decimals: usize) -> String {
    let s = format!("{x:.decimals$}");
    if s.contains('.') { s.trim_end_matches('0').trim_end_matches('.').to_string() } else { s }
}

/// 总帧数：调用方没给（0）时按时长 × 帧率估算。
fn total_of(duration: f64, fps: f64, total: u32) -> u64 {
    if total > 0 { total as u64 } else { ((duration * fps).round() as u64).max(1) }
}

/// 时间 t 上显示的那一帧（从 1 起，夹到 1..=n）。
fn frame_at(t: f64, fps: f64, n: u64) -> u64 {
    (((t * fps) + 1e-6).floor().max(0.0) as u64 + 1).clamp(1, n)
}

fn frame_start(i: u64, fps: f64) -> f64 {
    i.saturating_sub(1) as f64 / fps
}

fn check_base(duration: f64, fps: f64) -> Result<(), String> {
    if duration > 0.0 && fps > 0.0 { Ok(()) } else { Err("读不到视频时长或帧率".into()) }
}

fn check_time(t: f64, duration: f64, what: &str) -> Result<(), String> {
    if (0.0..=duration).contains(&t) { Ok(()) } else { Err(format!("{what}超出视频时长（0 ~ {} 秒）", num(duration, 3))) }
}

const H264: [&str; 6] = ["-c:v", "libx264", "-preset", "medium", "-pix_fmt", "yuv420p"];
const PROGRESS: [&str; 3] = ["-progress", "pipe:1", "-nostats"];

/// ffmpeg 的开头：静默、覆盖输出，seek 为 Some 时先跳到那个时间点再读 input。
fn head(seek_to: Option<f64>, input: &str) -> Vec<String> {
    let mut v: Vec<String> = ["-hide_banner", "-nostdin", "-v", "error", "-y"].iter().map(|s| s.to_string()).collect();
    if let Some(t) = seek_to {
        push(&mut v, &["-ss", &seek(t)]);
    }
    push(&mut v, &["-i", input]);
    v
}

fn push(v: &mut Vec<String>, items: &[&str]) {
    v.extend(items.iter().map(|s| s.to_string()));
}

// ── 视频信息（fv_*）──────────────────────────────────────────────────────

/// ffprobe 的 flat 输出：key=value，字符串值带引号。
fn parse_flat(flat: &str) -> HashMap<String, String> {
    flat.lines()
        .filter_map(|l| l.split_once('='))
        .map(|(k, v)| {
            let v = v.trim();
            let v = if v.len() >= 2 && v.starts_with('"') && v.ends_with('"') {
                v[1..v.len() - 1].replace("\\\"", "\"").replace("\\\\", "\\")
            } else {
                v.to_string()
            };
            (k.trim().to_string(), v)
        })
        .collect()
}

/// "30000/1001" → 29.97…；分母或分子为 0 时为 None。
fn ratio(s: Option<&String>) -> Option<f64> {
    let (a, b) = s?.split_once('/')?;
    let (a, b): (f64, f64) = (a.parse().ok()?, b.parse().ok()?);
    (a > 0.0 && b > 0.0).then(|| a / b)
}

fn thousands(n: i64) -> String {
    let s = n.abs().to_string();
    let mut out = String::new();
    for (i, c) in s.chars().enumerate() {
        if i > 0 && (s.len() - i) % 3 == 0 {
            out.push(',');
        }
        out.push(c);
    }
    if n < 0 { format!("-{out}") } else { out }
}

fn info_rows(flat: &str, file_name: &str, file_size: i64) -> Option<String> {
    let m = parse_flat(flat);
    let get = |k: String| m.get(&k).filter(|v| !v.is_empty() && v.as_str() != "N/A");
    let num_of = |k: String| get(k).and_then(|v| v.parse::<f64>().ok());
    let stream = |kind: &str| {
        (0..).take_while(|i| m.contains_key(&format!("streams.stream.{i}.index"))).find(|i| {
            get(format!("streams.stream.{i}.codec_type")).map(|s| s.as_str()) == Some(kind)
                && get(format!("streams.stream.{i}.disposition.attached_pic")).map(|s| s.as_str()) != Some("1")
        })
    };
    let v = stream("video")?;
    let sv = |f: &str| get(format!("streams.stream.{v}.{f}"));
    let fps = ratio(sv("avg_frame_rate")).or_else(|| ratio(sv("r_frame_rate")));
    let duration = num_of(format!("streams.stream.{v}.duration")).or_else(|| num_of("format.duration".into()));

    let mut rows = vec![
        ("文件名".to_string(), file_name.to_string()),
        ("文件大小".into(), format!("{:.3} MB ({} 字节)", file_size as f64 / 1048576.0, thousands(file_size))),
    ];
    if let Some(f) = get("format.format_long_name".into()).or_else(|| get("format.format_name".into())) {
        rows.push(("封装格式".into(), f.clone()));
    }
    if let Some(d) = duration {
        rows.push(("时长(秒)".into(), format!("{d:.3} s")));
    }
    if let (Some(w), Some(h)) = (sv("width"), sv("height")) {
        rows.push(("分辨率".into(), format!("{w}×{h}")));
    }
    if let Some(f) = fps {
        rows.push(("帧率".into(), format!("{} fps", num(f, 6))));
    }
    let frames = num_of(format!("streams.stream.{v}.nb_frames"))
        .filter(|n| *n > 0.0)
        .or_else(|| Some((duration? * fps?).round()));
    if let Some(n) = frames {
        rows.push(("总帧数".into(), format!("{n}")));
    }
    let codec = |i: usize| {
        let s = |f: &str| get(format!("streams.stream.{i}.{f}"));
        let name = s("codec_name").cloned().unwrap_or_else(|| "未知".into());
        s("profile").map_or(name.clone(), |p| format!("{name} ({p})"))
    };
    rows.push(("视频编码".into(), codec(v)));
    if let Some(p) = sv("pix_fmt") {
        rows.push(("像素格式".into(), p.clone()));
    }
    if let Some(b) = num_of(format!("streams.stream.{v}.bit_rate")) {
        rows.push(("视频码率".into(), format!("{} kbps", (b / 1000.0).round())));
    }
    if let Some(a) = stream("audio") {
        let mut s = codec(a);
        if let Some(r) = get(format!("streams.stream.{a}.sample_rate")) {
            s += &format!(" · {r} Hz");
        }
        if let Some(c) = get(format!("streams.stream.{a}.channels")) {
            s += &format!(" · {c} 声道");
        }
        rows.push(("音频编码".into(), s));
    }
    if let Some(b) = num_of("format.bit_rate".into()) {
        rows.push(("总码率".into(), format!("{} kbps", (b / 1000.0).round())));
    }
    Some(rows.iter().map(|(k, v)| format!("{k}\t{}", v.replace(['\t', '\n'], " "))).collect::<Vec<_>>().join("\n"))
}

/// # Safety
/// 文本参数为 UTF-16 指针 + 字符数；out_len 可写。
#[no_mangle]
pub unsafe extern "C" fn fv_probe_args(path: *const u16, path_len: u32, out_len: *mut u32) -> *mut u16 {
    answer(out_len, || {
        let p = arg(path, path_len);
        Some(["-v", "error", "-of", "flat", "-show_format", "-show_streams", &p].join("\n"))
    })
}

/// ffprobe flat 输出 → 信息行；没有视频轨时为 null。
/// # Safety
/// 同 fv_probe_args。
#[no_mangle]
pub unsafe extern "C" fn fv_info_rows(
    flat: *const u16, flat_len: u32, file_name: *const u16, name_len: u32, file_size: i64, out_len: *mut u32,
) -> *mut u16 {
    answer(out_len, || info_rows(&arg(flat, flat_len), &arg(file_name, name_len), file_size))
}

/// 在 time 秒处取一帧存成 output（PNG）。
/// # Safety
/// 同 fv_probe_args。
#[no_mangle]
pub unsafe extern "C" fn fv_thumb_args_at(
    input: *const u16, input_len: u32, output: *const u16, output_len: u32, time: f64, len_out: *mut u32,
) -> *mut u16 {
    answer(len_out, || {
        let (i, o) = (arg(input, input_len), arg(output, output_len));
        let mut v = head(Some(time), &i);
        push(&mut v, &["-frames:v", "1", "-update", "1", &o]);
        Some(v.join("\n"))
    })
}

/// # Safety
/// `p` 为 null 或本组导出交回且未释放的指针，len 为同时交回的字数。
#[no_mangle]
pub unsafe extern "C" fn fv_free_string(p: *mut u16, len: u32) {
    free_text(p, len)
}

// ── 抽帧（vf_*）──────────────────────────────────────────────────────────

/// splitmix64：给随机挑帧用的小随机数。
fn next_rand(s: &mut u64) -> u64 {
    *s = s.wrapping_add(0x9E37_79B9_7F4A_7C15);
    let mut z = *s;
    z = (z ^ (z >> 30)).wrapping_mul(0xBF58_476D_1CE4_E5B9);
    z = (z ^ (z >> 27)).wrapping_mul(0x94D0_49BB_1331_11EB);
    z ^ (z >> 31)
}

/// mode：0 单个时间点 p1；1 p1~p2 秒内每帧；2 第 p1 帧；3 p1~p2 秒内随机 p3 帧；
/// 4 p1~p2 秒内等分 p3 帧；5 每一帧。结果为「起点秒\t帧号」行，按帧号升序。
fn frame_plan(mode: u32, p1: f64, p2: f64, p3: f64, duration: f64, fps: f64, total: u32, seed: u64)
    -> Result<String, String> {
    check_base(duration, fps)?;
    let n = total_of(duration, fps, total);
    let range = || -> Result<(u64, u64), String> {
        check_time(p1, duration, "开始时间")?;
        check_time(p2, duration, "结束时间")?;
        if p2 < p1 {
            return Err("结束时间不能早于开始时间".into());
        }
        Ok((frame_at(p1, fps, n), frame_at(p2, fps, n)))
    };
    let count = |span: u64| -> Result<u64, String> {
        let c = p3.round();
        if c >= 1.0 { Ok((c as u64).min(span)) } else { Err("抽取数量至少为 1".into()) }
    };
    let picks: Vec<u64> = match mode {
        0 => {
            check_time(p1, duration, "时间点")?;
            vec![frame_at(p1, fps, n)]
        }
        1 => {
            let (a, b) = range()?;
            (a..=b).collect()
        }
        2 => {
            let k = p1.round();
            if !(1.0..=n as f64).contains(&k) {
                return Err(format!("帧序号超出范围（1 ~ {n}）"));
            }
            vec![k as u64]
        }
        3 => {
            // Floyd 抽样：从 span 帧里不重复地挑 c 帧。
            let (a, b) = range()?;
            let span = b - a + 1;
            let c = count(span)?;
            let mut s = seed;
            let mut set = BTreeSet::new();
            for j in span - c..span {
                let t = next_rand(&mut s) % (j + 1);
                set.insert(if set.contains(&t) { j } else { t });
            }
            set.into_iter().map(|k| a + k).collect()
        }
        4 => {
            let (a, b) = range()?;
            let c = count(b - a + 1)?;
            if c == 1 {
                vec![a]
            } else {
                (0..c).map(|j| a + ((j * (b - a)) as f64 / (c - 1) as f64).round() as u64).collect()
            }
        }
        5 => (1..=n).collect(),
        _ => return Err("未知的抽帧方式".into()),
    };
    Ok(picks.iter().map(|&i| format!("{}\t{i}", frame_start(i, fps))).collect::<Vec<_>>().join("\n"))
}

/// # Safety
/// out_len 可写。
#[no_mangle]
pub unsafe extern "C" fn vf_plan(
    mode: u32, p1: f64, p2: f64, p3: f64, duration: f64, fps: f64, total: u32, seed: u64, out_len: *mut u32,
) -> *mut u16 {
    answer(out_len, || plan_text(frame_plan(mode, p1, p2, p3, duration, fps, total, seed)))
}

fn image_ext(format: &str) -> Option<&'static str> {
    match format.to_ascii_lowercase().as_str() {
        "png" => Some("png"),
        "jpeg" | "jpg" => Some("jpg"),
        "webp" => Some("webp"),
        _ => None,
    }
}

/// 在 time 秒处抽一帧，按 format（png / jpeg / webp）与 quality（0~100）编码到 output；未知格式为 null。
/// # Safety
/// 文本参数为 UTF-16 指针 + 字符数；len_out 可写。
#[no_mangle]
pub unsafe extern "C" fn vf_frame_args(
    input: *const u16, input_len: u32, time: f64, format: *const u16, format_len: u32, quality: u32,
    output: *const u16, output_len: u32, len_out: *mut u32,
) -> *mut u16 {
    answer(len_out, || {
        let (i, o) = (arg(input, input_len), arg(output, output_len));
        let q = quality.min(100);
        let codec: Vec<String> = match image_ext(&arg(format, format_len))? {
            "png" => vec!["-c:v".into(), "png".into()],
            // mjpeg 的 -q:v 为 2（最好）~ 31（最差）
            "jpg" => vec!["-c:v".into(), "mjpeg".into(), "-q:v".into(), (2 + (100 - q) * 29 / 100).to_string()],
            _ => vec!["-c:v".into(), "libwebp".into(), "-quality".into(), q.to_string()],
        };
        let mut v = head(Some(time), &i);
        push(&mut v, &["-frames:v", "1"]);
        v.extend(codec);
        push(&mut v, &["-update", "1", &o]);
        Some(v.join("\n"))
    })
}

/// 「视频名_帧号_时间s.扩展名」。
/// # Safety
/// 同 vf_frame_args。
#[no_mangle]
pub unsafe extern "C" fn vf_file_name(
    video_name: *const u16, name_len: u32, time: f64, index: u64, format: *const u16, format_len: u32,
    len_out: *mut u32,
) -> *mut u16 {
    answer(len_out, || {
        let ext = image_ext(&arg(format, format_len))?;
        Some(format!("{}_{index}_{}s.{ext}", arg(video_name, name_len), num(time.max(0.0), 3)))
    })
}

/// 文件名去掉扩展名；为空时为「未命名」。
fn stem_of(name: &str) -> String {
    let s = Path::new(name).file_stem().map(|s| s.to_string_lossy().into_owned()).unwrap_or_default();
    if s.is_empty() { "未命名".into() } else { s }
}

/// # Safety
/// 同 vf_frame_args。
#[no_mangle]
pub unsafe extern "C" fn vf_stem(name: *const u16, name_len: u32, len_out: *mut u32) -> *mut u16 {
    answer(len_out, || Some(stem_of(&arg(name, name_len))))
}

/// # Safety
/// 同 fv_free_string。
#[no_mangle]
pub unsafe extern "C" fn vf_free_string(p: *mut u16, len: u32) {
    free_text(p, len)
}

// ── 截取（vc_*）──────────────────────────────────────────────────────────

/// mode 0：a~b 秒（夹到 0~时长），取 a 上显示的帧到 b 之前起始的最后一帧；
/// mode 1：第 a~b 帧（夹到 1~总帧数）。结果「起点秒\t终点秒\t起始帧\t结束帧」，起止落在帧边界上。
fn clip_range(mode: u32, a: f64, b: f64, duration: f64, fps: f64, total: u32) -> Result<String, String> {
    check_base(duration, fps)?;
    let n = total_of(duration, fps, total);
    let (sf, ef) = match mode {
        0 => {
            let (a, b) = (a.clamp(0.0, duration), b.clamp(0.0, duration));
            if b <= a {
                return Err("结束时间要晚于开始时间".into());
            }
            let sf = frame_at(a, fps, n);
            (sf, ((b * fps - 1e-6).ceil().max(0.0) as u64).clamp(sf, n))
        }
        1 => {
            let (a, b) = (a.round().clamp(1.0, n as f64) as u64, b.round().clamp(1.0, n as f64) as u64);
            if b < a {
                return Err("结束帧不能早于开始帧".into());
            }
            (a, b)
        }
        _ => return Err("未知的截取方式".into()),
    };
    Ok(format!("{}\t{}\t{sf}\t{ef}", frame_start(sf, fps), (ef as f64 / fps).min(duration)))
}

/// # Safety
/// out_len 可写。
#[no_mangle]
pub unsafe extern "C" fn vc_resolve(
    mode: u32, a: f64, b: f64, duration: f64, fps: f64, total: u32, out_len: *mut u32,
) -> *mut u16 {
    answer(out_len, || plan_text(clip_range(mode, a, b, duration, fps, total)))
}

/// 重新编码 start~end 秒（H.264 + AAC，保证起止帧准确），进度写到 stdout。
/// # Safety
/// 文本参数为 UTF-16 指针 + 字符数；len_out 可写。
#[no_mangle]
pub unsafe extern "C" fn vc_encode_args(
    input: *const u16, input_len: u32, start: f64, end: f64, has_audio: i32,
    output: *const u16, output_len: u32, len_out: *mut u32,
) -> *mut u16 {
    answer(len_out, || {
        let (i, o) = (arg(input, input_len), arg(output, output_len));
        if end <= start {
            return None;
        }
        let mut v = head(Some(start), &i);
        push(&mut v, &["-t", &format!("{:.6}", end - start), "-map", "0:v:0"]);
        push(&mut v, &H264);
        push(&mut v, &["-crf", "18"]);
        push(&mut v, if has_audio != 0 { &["-map", "0:a:0?", "-c:a", "aac", "-b:a", "192k"] } else { &["-an"] });
        push(&mut v, &PROGRESS);
        push(&mut v, &["-movflags", "+faststart", &o]);
        Some(v.join("\n"))
    })
}

/// # Safety
/// 同 vf_frame_args。
#[no_mangle]
pub unsafe extern "C" fn vc_file_name(stem: *const u16, stem_len: u32, len_out: *mut u32) -> *mut u16 {
    answer(len_out, || Some(format!("{}_截取.mp4", arg(stem, stem_len))))
}

/// # Safety
/// 同 fv_free_string。
#[no_mangle]
pub unsafe extern "C" fn vc_free_string(p: *mut u16, len: u32) {
    free_text(p, len)
}

// ── 延长（vw_*）──────────────────────────────────────────────────────────

struct Extend {
    frame_time: f64,
    insert_time: f64,
    /// 插入点之前的源帧数（0 = 插在开头）。
    insert_frame: u64,
    extend_secs: f64,
    extend_frames: u64,
    new_duration: f64,
    new_frames: u64,
    frames: u64,
}

/// frame_time 处的帧定格 extend_value（by_frames 时为帧数，否则为秒，取整到帧）插在 insert_time。
fn extend_plan(by_frames: bool, frame_time: f64, insert_time: f64, extend_value: f64,
               duration: f64, fps: f64, total: u32) -> Result<Extend, String> {
    check_base(duration, fps)?;
    check_time(frame_time, duration, "取帧时间")?;
    check_time(insert_time, duration, "插入时间")?;
    let n = total_of(duration, fps, total);
    let ext = (if by_frames { extend_value } else { extend_value * fps }).round();
    if !(ext >= 1.0) {
        return Err("延长长度至少为 1 帧".into());
    }
    let ext = ext as u64;
    let insert_frame = ((insert_time * fps).round() as u64).min(n);
    Ok(Extend {
        frame_time: frame_start(frame_at(frame_time, fps, n), fps),
        insert_time: (insert_frame as f64 / fps).min(duration),
        insert_frame,
        extend_secs: ext as f64 / fps,
        extend_frames: ext,
        new_duration: duration + ext as f64 / fps,
        new_frames: n + ext,
        frames: n,
    })
}

/// 结果「取帧秒\t插入秒\t插入帧\t延长秒\t延长帧\t新时长\t新总帧数」。
/// # Safety
/// out_len 可写。
#[no_mangle]
pub unsafe extern "C" fn vw_resolve(
    by_frames: i32, frame_time: f64, insert_time: f64, extend_value: f64, duration: f64, fps: f64,
    total_frames: u32, out_len: *mut u32,
) -> *mut u16 {
    answer(out_len, || {
        plan_text(extend_plan(by_frames != 0, frame_time, insert_time, extend_value, duration, fps, total_frames).map(|p| {
            format!("{}\t{}\t{}\t{}\t{}\t{}\t{}", p.frame_time, p.insert_time, p.insert_frame,
                    p.extend_secs, p.extend_frames, p.new_duration, p.new_frames)
        }))
    })
}

/// 把 frame_png 循环成延长段，插到源视频的插入点；有音轨时在同一点插入等长静音。输入非法时为 null。
/// 拼接后的帧率不一定可知（如 mkv 源），输出用 -r 钉在 fps 上，否则 ffmpeg 会无休止地补帧。
/// # Safety
/// 文本参数为 UTF-16 指针 + 字符数；len_out 可写。
#[no_mangle]
pub unsafe extern "C" fn vw_extend_args(
    input: *const u16, input_len: u32, frame_png: *const u16, frame_png_len: u32,
    output: *const u16, output_len: u32, by_frames: i32, frame_time: f64, insert_time: f64,
    extend_value: f64, duration: f64, fps: f64, total_frames: u32, len_out: *mut u32,
) -> *mut u16 {
    answer(len_out, || {
        let p = extend_plan(by_frames != 0, frame_time, insert_time, extend_value, duration, fps, total_frames).ok()?;
        let (i, png, o) = (arg(input, input_len), arg(frame_png, frame_png_len), arg(output, output_len));
        let (k, rate, ext) = (p.insert_frame, num(fps, 6), format!("{:.6}", p.extend_secs));
        let norm = "setsar=1,format=yuv420p";
        let still = format!("[1:v]trim=end_frame={},setpts=PTS-STARTPTS,{norm}[f]", p.extend_frames);
        let video = if k == 0 {
            format!("{still};[0:v]{norm}[b];[f][b]concat=n=2:v=1:a=0[v]")
        } else if k >= p.frames {
            format!("{still};[0:v]{norm}[a];[a][f]concat=n=2:v=1:a=0[v]")
        } else {
            format!("[0:v]split[s0][s1];[s0]trim=end_frame={k},setpts=PTS-STARTPTS,{norm}[a];{still};\
                     [s1]trim=start_frame={k},setpts=PTS-STARTPTS,{norm}[b];[a][f][b]concat=n=3:v=1:a=0[v]")
        };
        let ms = format!("{:.3}", p.extend_secs * 1000.0);
        let ins = format!("{:.6}", p.insert_time);
        let audio = if k == 0 {
            format!("adelay=delays={ms}:all=1")
        } else if k >= p.frames {
            format!("apad=whole_dur={:.6}", p.new_duration)
        } else {
            format!("asplit[a0][a1];[a0]atrim=end={ins},asetpts=PTS-STARTPTS[p];\
                     [a1]atrim=start={ins},asetpts=PTS-STARTPTS,adelay=delays={ms}:all=1[q];[p][q]concat=n=2:v=0:a=1")
        };
        let mut v = head(None, &i);
        push(&mut v, &["-loop", "1", "-framerate", &rate, "-t", &ext, "-i", &png,
                       "-filter_complex", &video, "-map", "[v]", "-map", "0:a:0?", "-af", &audio, "-r", &rate]);
        push(&mut v, &H264);
        push(&mut v, &["-crf", "18", "-c:a", "aac", "-b:a", "192k"]);
        push(&mut v, &PROGRESS);
        push(&mut v, &["-movflags", "+faststart", &o]);
        Some(v.join("\n"))
    })
}

/// # Safety
/// 同 vf_frame_args。
#[no_mangle]
pub unsafe extern "C" fn vw_file_name(stem: *const u16, stem_len: u32, len_out: *mut u32) -> *mut u16 {
    answer(len_out, || Some(format!("{}_延长.mp4", arg(stem, stem_len))))
}

/// # Safety
/// 同 fv_free_string。
#[no_mangle]
pub unsafe extern "C" fn vw_free_string(p: *mut u16, len: u32) {
    free_text(p, len)
}

// ── 压缩（vcp_*）─────────────────────────────────────────────────────────

/// mode：4 H.264 CRF23，3 H.264 CRF30，1 H.264 固定 2000k，2 H.265 CRF28（带 tag）；
/// scale 非空时作为 -vf。进度参数由 C# 侧追加在后面。
fn compress_args(input: &str, output: &str, mode: i32, scale: &str, tag: &str) -> Vec<String> {
    let mut v = head(None, input);
    if !scale.is_empty() {
        push(&mut v, &["-vf", scale]);
    }
    match mode {
        2 => push(&mut v, &["-c:v", "libx265", "-preset", "medium", "-pix_fmt", "yuv420p", "-crf", "28",
                            "-x265-params", "log-level=error", "-tag:v", if tag.is_empty() { "hvc1" } else { tag }]),
        1 => {
            push(&mut v, &H264);
            push(&mut v, &["-b:v", "2000k", "-maxrate", "2000k", "-bufsize", "4000k"]);
        }
        3 => {
            push(&mut v, &H264);
            push(&mut v, &["-crf", "30"]);
        }
        _ => {
            push(&mut v, &H264);
            push(&mut v, &["-crf", "23"]);
        }
    }
    push(&mut v, &["-c:a", "aac", "-b:a", "128k", "-movflags", "+faststart", output]);
    v
}

/// # Safety
/// 文本参数为 UTF-16 指针 + 字符数（null 配 0 表示空）。
#[no_mangle]
pub unsafe extern "C" fn vcp_args(
    input: *const u16, input_len: i32, output: *const u16, output_len: i32,
    mode: i32, scale: *const u16, scale_len: i32, tag: *const u16, tag_len: i32,
) -> *mut RsString {
    let text = guard(String::new, || {
        let (i, o) = (arg_string(input, input_len), arg_string(output, output_len));
        compress_args(&i, &o, mode, &arg_string(scale, scale_len), &arg_string(tag, tag_len)).join("\n")
    });
    rs_string(&text)
}

/// # Safety
/// `p` 为 null 或 vcp_args 的返回值，且只释放一次。
#[no_mangle]
pub unsafe extern "C" fn vcp_args_free(p: *mut RsString) {
    rs_string_free(p)
}
