//! 授权、购买与更新的核心侧（ty_*）：服务调用、本地授权缓存、到期/时钟回拨判定、机器码。
//! 文本参数为 UTF-8 字节 + 长度；文本结果为 RsString（ty_free_rs 释放），'!' 开头表示错误，null 表示「没有」。
//! 服务地址取环境变量 JALLAVO_API_URL（http://主机:端口/路径，纯 HTTP）；不签发、不接受任何密钥。

use crate::ffi::{guard, rs_string, rs_string_free, RsString};
use serde_json::{json, Value};
use std::io::{Read, Write};
use std::net::{TcpStream, ToSocketAddrs};
use std::path::PathBuf;
use std::time::{Duration, SystemTime, UNIX_EPOCH};

/// 允许的时钟误差：上次校验时间晚于现在超过这么多才算回拨。
const CLOCK_SLACK_MS: i64 = 5 * 60 * 1000;

unsafe fn text(p: *const u8, len: usize) -> String {
    if p.is_null() || len == 0 {
        String::new()
    } else {
        String::from_utf8_lossy(std::slice::from_raw_parts(p, len)).into_owned()
    }
}

/// 释放本模块返回的 RsString。
///
/// # Safety
/// `p` 为 null，或是 ty_* 返回且尚未释放的指针。
#[no_mangle]
pub unsafe extern "C" fn ty_free_rs(p: *mut RsString) {
    rs_string_free(p)
}

/// 把 {op, payload, token, app_version} 以 JSON POST 到 JALLAVO_API_URL，返回响应体（统一信封
/// {code, message, data}）。未设置地址、连不上或无响应时返回 '!' + 原因。
///
/// # Safety
/// 各指针为 null（长度 0），或指向至少对应长度的字节。
#[no_mangle]
pub unsafe extern "C" fn ty_api_call(
    op: *const u8, op_len: usize, payload: *const u8, payload_len: usize,
    token: *const u8, token_len: usize, ver: *const u8, ver_len: usize,
) -> *mut RsString {
    let (op, payload) = (text(op, op_len), text(payload, payload_len));
    let (token, ver) = (text(token, token_len), text(ver, ver_len));
    guard(|| rs_string("!核心异常"), || match post(&op, &payload, &token, &ver) {
        Ok(body) => rs_string(&body),
        Err(e) => rs_string(&format!("!{e}")),
    })
}

fn post(op: &str, payload: &str, token: &str, ver: &str) -> Result<String, String> {
    let url = std::env::var("JALLAVO_API_URL").map_err(|_| "未设置授权服务地址（JALLAVO_API_URL）".to_string())?;
    let rest = url.trim().strip_prefix("http://").ok_or("授权服务地址只支持 http://")?;
    let (host, path) = rest.find('/').map_or((rest, "/"), |i| (&rest[..i], &rest[i..]));
    let payload: Value = serde_json::from_str(payload).map_err(|e| e.to_string())?;
    let body = json!({ "op": op, "payload": payload, "token": token, "app_version": ver }).to_string();
    let target = if host.contains(':') { host.to_string() } else { format!("{host}:80") };
    let addr = target.to_socket_addrs().map_err(|e| e.to_string())?.next().ok_or("无法解析服务地址")?;
    let mut s = TcpStream::connect_timeout(&addr, Duration::from_secs(10)).map_err(|e| e.to_string())?;
    s.set_read_timeout(Some(Duration::from_secs(30))).map_err(|e| e.to_string())?;
    s.set_write_timeout(Some(Duration::from_secs(30))).map_err(|e| e.to_string())?;
    // HTTP/1.0：服务端不分块、答完即关，读到 EOF 就是整个响应。
    write!(s, "POST {path} HTTP/1.0\r\nHost: {host}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {}\r\n\r\n{body}", body.len())
        .map_err(|e| e.to_string())?;
    let mut resp = Vec::new();
    s.read_to_end(&mut resp).map_err(|e| e.to_string())?;
    let resp = String::from_utf8_lossy(&resp);
    match resp.split_once("\r\n\r\n") {
        Some((_, b)) if !b.trim().is_empty() => Ok(b.to_string()),
        _ => Err("服务无响应".into()),
    }
}

/// 用户应用数据目录下的授权缓存文件。
fn license_path() -> Option<PathBuf> {
    #[cfg(windows)]
    let base = std::env::var_os("APPDATA").map(PathBuf::from);
    #[cfg(not(windows))]
    let base = std::env::var_os("XDG_DATA_HOME")
        .filter(|v| !v.is_empty())
        .map(PathBuf::from)
        .or_else(|| std::env::var_os("HOME").map(|h| PathBuf::from(h).join(".local/share")));
    base.map(|b| b.join("JallaVo").join("license.json"))
}

/// 读授权缓存；没有缓存返回 null。
#[no_mangle]
pub extern "C" fn ty_license_load() -> *mut RsString {
    match license_path().and_then(|p| std::fs::read_to_string(p).ok()) {
        Some(s) => rs_string(&s),
        None => std::ptr::null_mut(),
    }
}

/// 写授权缓存；0 成功，1 失败。
///
/// # Safety
/// `json` 为 null（长度 0），或指向至少 json_len 字节。
#[no_mangle]
pub unsafe extern "C" fn ty_license_save(json: *const u8, json_len: usize) -> i32 {
    let data = text(json, json_len);
    let ok = license_path().is_some_and(|p| {
        p.parent().is_some_and(|d| std::fs::create_dir_all(d).is_ok()) && std::fs::write(&p, data).is_ok()
    });
    if ok { 0 } else { 1 }
}

/// 删除授权缓存；本来就没有也算成功。0 成功，1 失败。
#[no_mangle]
pub extern "C" fn ty_license_clear() -> i32 {
    match license_path().map(std::fs::remove_file) {
        Some(Ok(())) => 0,
        Some(Err(e)) if e.kind() == std::io::ErrorKind::NotFound => 0,
        _ => 1,
    }
}

/// 本地判定：由缓存状态与当前时钟给出 {ok, reason, license_no, plan, permanent, expires_at_ms,
/// device_code, trial}。reason："no_token" | "clock_rollback" | "expired" | "invalid_state"，通过时为空。
///
/// # Safety
/// `state` 为 null（长度 0），或指向至少 state_len 字节。
#[no_mangle]
pub unsafe extern "C" fn ty_license_evaluate(state: *const u8, state_len: usize, last_check_ms: i64) -> *mut RsString {
    let state = text(state, state_len);
    guard(std::ptr::null_mut, || {
        let now = SystemTime::now().duration_since(UNIX_EPOCH).map_or(0, |d| d.as_millis() as i64);
        rs_string(&evaluate(&state, last_check_ms, now).to_string())
    })
}

fn evaluate(state: &str, last_check_ms: i64, now_ms: i64) -> Value {
    let st: Value = serde_json::from_str(state).unwrap_or(Value::Null);
    let s = |k: &str| st.get(k).and_then(Value::as_str).unwrap_or("").to_string();
    let permanent = st.get("permanent").and_then(Value::as_bool).unwrap_or(false);
    let plan = s("plan");
    let expires_ms = if permanent { Some(0) } else { st.get("expires_at").and_then(Value::as_str).and_then(local_ms) };
    let reason = if s("token").is_empty() {
        "no_token"
    } else if last_check_ms > now_ms + CLOCK_SLACK_MS {
        "clock_rollback"
    } else {
        match expires_ms {
            None => "invalid_state",
            Some(e) if !permanent && e <= now_ms => "expired",
            // 授权证明须以授权服务的密钥验证；程序不持有该密钥（也不得自造），无从验证，故一律拒绝。
            _ => "invalid_proof",
        }
    };
    json!({
        "ok": reason.is_empty(),
        "reason": reason,
        "license_no": s("license_no"),
        "plan": plan,
        "permanent": permanent,
        "expires_at_ms": expires_ms.unwrap_or(0),
        "device_code": s("device_code"),
        "trial": plan.eq_ignore_ascii_case("trial"),
    })
}

#[repr(C)]
struct Tm {
    sec: i32,
    min: i32,
    hour: i32,
    mday: i32,
    mon: i32,
    year: i32,
    wday: i32,
    yday: i32,
    isdst: i32,
    #[cfg(not(windows))]
    gmtoff: std::ffi::c_long,
    #[cfg(not(windows))]
    zone: *const std::ffi::c_char,
}

extern "C" {
    #[cfg(not(windows))]
    fn mktime(tm: *mut Tm) -> std::ffi::c_long;
    #[cfg(windows)]
    #[link_name = "_mktime64"]
    fn mktime(tm: *mut Tm) -> i64;
}

/// "yyyy-MM-dd HH:mm:ss"（本地时间，日期与时间之间也可用 'T'；时间可省略）→ Unix 毫秒。
fn local_ms(v: &str) -> Option<i64> {
    let n: Vec<i32> = v.split(|c: char| !c.is_ascii_digit()).filter(|p| !p.is_empty()).map(|p| p.parse().ok()).collect::<Option<_>>()?;
    if n.len() != 3 && n.len() != 6 {
        return None;
    }
    let at = |i: usize| n.get(i).copied().unwrap_or(0);
    let mut tm = Tm {
        sec: at(5),
        min: at(4),
        hour: at(3),
        mday: n[2],
        mon: n[1] - 1,
        year: n[0] - 1900,
        wday: 0,
        yday: 0,
        isdst: -1,
        #[cfg(not(windows))]
        gmtoff: 0,
        #[cfg(not(windows))]
        zone: std::ptr::null(),
    };
    let t = unsafe { mktime(&mut tm) } as i64;
    (t != -1).then_some(t * 1000)
}

/// 机器码：由本机 ID 派生的稳定代码（不外露原 ID）。info 收代码、src 收来源名（均以 0 结尾的 ASCII），
/// strength：2 = 系统机器 ID，1 = 备用来源。0 成功；1 读不到本机 ID；2 缓冲区太小。
///
/// # Safety
/// `out`/`src` 为 null，或各指向至少 out_len/src_len 字节。
#[no_mangle]
pub unsafe extern "C" fn ty_device_info(out: *mut u8, out_len: usize, src: *mut u8, src_len: usize, strength: *mut i32) -> i32 {
    let Some((id, source, level)) = machine_id() else { return 1 };
    // FNV-1a 64：跨版本、跨平台稳定。
    let h = id.bytes().fold(0xcbf29ce484222325u64, |h, b| (h ^ b as u64).wrapping_mul(0x100000001b3));
    let hex = format!("{h:016X}");
    let code = format!("{}-{}-{}-{}", &hex[..4], &hex[4..8], &hex[8..12], &hex[12..]);
    if out.is_null() || out_len <= code.len() {
        return 2;
    }
    std::ptr::copy_nonoverlapping(code.as_ptr(), out, code.len());
    *out.add(code.len()) = 0;
    if !src.is_null() && src_len > 0 {
        let n = source.len().min(src_len - 1);
        std::ptr::copy_nonoverlapping(source.as_ptr(), src, n);
        *src.add(n) = 0;
    }
    if !strength.is_null() {
        *strength = level;
    }
    0
}

#[cfg(not(windows))]
fn machine_id() -> Option<(String, &'static str, i32)> {
    [("/etc/machine-id", "machine-id", 2), ("/var/lib/dbus/machine-id", "dbus-machine-id", 1)]
        .into_iter()
        .find_map(|(p, name, level)| {
            let id = std::fs::read_to_string(p).ok()?.trim().to_string();
            (!id.is_empty()).then_some((id, name, level))
        })
}

#[cfg(windows)]
#[link(name = "advapi32")]
extern "system" {
    fn RegGetValueW(key: isize, sub: *const u16, value: *const u16, flags: u32, ty: *mut u32, data: *mut u16, bytes: *mut u32) -> i32;
}

/// HKLM\SOFTWARE\Microsoft\Cryptography 的 MachineGuid（总读 64 位视图）。
#[cfg(windows)]
fn machine_id() -> Option<(String, &'static str, i32)> {
    let w = |s: &str| s.encode_utf16().chain([0]).collect::<Vec<u16>>();
    let (sub, value) = (w("SOFTWARE\\Microsoft\\Cryptography"), w("MachineGuid"));
    let mut buf = [0u16; 128];
    let mut bytes = (buf.len() * 2) as u32;
    // HKEY_LOCAL_MACHINE；RRF_RT_REG_SZ | RRF_SUBKEY_WOW6464KEY
    let rc = unsafe {
        RegGetValueW(0x8000_0002u32 as i32 as isize, sub.as_ptr(), value.as_ptr(), 0x2 | 0x1_0000,
            std::ptr::null_mut(), buf.as_mut_ptr(), &mut bytes)
    };
    let id = String::from_utf16_lossy(&buf[..(bytes as usize / 2).saturating_sub(1)]);
    (rc == 0 && !id.trim().is_empty()).then(|| (id.trim().to_string(), "MachineGuid", 2))
}
