/* Stand-in for the Windows host (user32.dll and kernel32.dll) so that MantraKey runs under Mono.
   Built twice from this one file, as libuser32.so and libkernel32.so; it exports only the
   functions that the project's DllImports declare, and does their work:
   - GetPrivateProfileStringW / WritePrivateProfileStringW read and write a real INI file;
   - the keyboard layout is US English and the foreground window belongs to this process;
   - SetWindowsHookExW (WH_KEYBOARD_LL) keeps the hook and, when MANTRAKEY_KEYS names a key
     script, plays it once on a thread of its own (lines: "down VK", "up VK" in hex, "wait MS").
     Keys that the hook passes on type their own character into a text line, as a text box would;
     SendInput's Unicode key-downs add to that line and VK_BACK removes from it. At the end the
     line goes to the file MANTRAKEY_TYPED, else to standard output as "typed: TEXT". */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);

/* ---- kernel32: private profile (INI) files ---- */

static void to_utf8(const WCHAR *w, char *out, size_t cap)
{
    size_t n = 0;
    for (; w && *w && n + 4 < cap; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16 into out (cap units, always terminated); returns the units written. */
static uint32_t to_utf16(const char *s, WCHAR *out, uint32_t cap)
{
    uint32_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n + 1 < cap) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 >= cap) break;
            c -= 0x10000; out[n++] = 0xD800 + (c >> 10); c = 0xDC00 + (c & 0x3FF);
        }
        out[n++] = (WCHAR)c;
    }
    out[n] = 0;
    return n;
}

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    rewind(f);
    char *buf = malloc(len + 1);
    buf[fread(buf, 1, len, f)] = 0;
    fclose(f);
    return buf;
}

/* Trims the span [*b, *e) of blanks. */
static void trim(const char **b, const char **e)
{
    while (*b < *e && isspace((unsigned char)**b)) (*b)++;
    while (*e > *b && isspace((unsigned char)(*e)[-1])) (*e)--;
}

static int same(const char *b, const char *e, const char *name)
{
    return (size_t)(e - b) == strlen(name) && strncasecmp(b, name, e - b) == 0;
}

/* Finds key in section. Returns the start of its line (value span in *vb..*ve), or NULL;
   *after is where a new key of that section goes (NULL when the section is missing). */
static const char *find(const char *text, const char *section, const char *key,
                        const char **vb, const char **ve, const char **after)
{
    int in = 0;
    *after = NULL;
    for (const char *line = text; *line; ) {
        const char *end = strchr(line, '\n');
        const char *next = end ? end + 1 : line + strlen(line);
        const char *b = line, *e = end ? end : next;
        trim(&b, &e);
        if (b < e && *b == '[') {
            const char *nb = b + 1, *ne = memchr(b, ']', e - b);
            if (ne) { trim(&nb, &ne); in = same(nb, ne, section); if (in) *after = next; }
        } else if (in && b < e && *b != ';') {
            const char *eq = memchr(b, '=', e - b), *kb = b, *ke = eq;
            if (eq) {
                trim(&kb, &ke);
                if (same(kb, ke, key)) {
                    *vb = eq + 1; *ve = e;
                    trim(vb, ve);
                    if (*ve - *vb >= 2 && (**vb == '"' || **vb == '\'') && (*ve)[-1] == **vb) { (*vb)++; (*ve)--; }
                    return line;
                }
            }
            *after = next;
        }
        line = next;
    }
    return NULL;
}

uint32_t GetPrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *def,
                                  WCHAR *ret, uint32_t size, const WCHAR *file)
{
    char s[1024], k[1024], path[4096], *value = NULL;
    if (size == 0) return 0;
    to_utf8(section, s, sizeof s);
    to_utf8(key, k, sizeof k);
    to_utf8(file, path, sizeof path);
    char *text = read_file(path);
    const char *vb, *ve, *after;
    if (text && find(text, s, k, &vb, &ve, &after)) value = strndup(vb, ve - vb);
    else { value = malloc(4096); to_utf8(def, value, 4096); }
    uint32_t n = to_utf16(value, ret, size);
    free(value);
    free(text);
    return n;
}

int WritePrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *value, const WCHAR *file)
{
    char s[1024], k[1024], path[4096], *v = malloc(65536);
    to_utf8(section, s, sizeof s);
    to_utf8(key, k, sizeof k);
    to_utf8(value, v, 65536);
    to_utf8(file, path, sizeof path);
    char *text = read_file(path);
    if (!text) text = calloc(1, 1);
    const char *vb, *ve, *after, *line = find(text, s, k, &vb, &ve, &after);
    FILE *f = fopen(path, "wb");
    if (f) {
        if (line) {                 /* replace the key's line */
            const char *end = strchr(line, '\n');
            fwrite(text, 1, line - text, f);
            fprintf(f, "%s=%s\n", k, v);
            if (end) fputs(end + 1, f);
        } else if (after) {         /* add the key at the end of its section */
            fwrite(text, 1, after - text, f);
            if (after > text && after[-1] != '\n') fputc('\n', f);
            fprintf(f, "%s=%s\n", k, v);
            fputs(after, f);
        } else {                    /* add the section */
            size_t len = strlen(text);
            fputs(text, f);
            if (len && text[len - 1] != '\n') fputc('\n', f);
            fprintf(f, "[%s]\n%s=%s\n", s, k, v);
        }
        fclose(f);
    }
    free(text);
    free(v);
    return f != NULL;
}

void *GetModuleHandleW(const WCHAR *name) { (void)name; return (void *)1; }

/* ---- user32: the foreground window, the keyboard layout, icons ---- */

void *GetForegroundWindow(void) { return (void *)1; }

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    if (!hwnd) return 0;
    if (pid) *pid = (uint32_t)getpid();
    return 1;
}

void *GetKeyboardLayout(uint32_t thread) { (void)thread; return (void *)(uintptr_t)0x04090409; }

int DestroyIcon(void *icon) { (void)icon; return 1; }

/* ---- user32: the low-level keyboard hook, the key script and the text line ---- */

static volatile HOOKPROC hook;
static volatile unsigned char held[256];
static WCHAR line[4096 + 1];
static size_t len;

static void add(WCHAR c) { if (len < sizeof line / sizeof *line - 1) line[len++] = c; }

/* Shift, Ctrl and Alt are down when either of their left and right keys is. */
static int is_down(int vk)
{
    return held[vk & 0xFF]
        || (vk == 0x10 && (held[0xA0] || held[0xA1]))
        || (vk == 0x11 && (held[0xA2] || held[0xA3]))
        || (vk == 0x12 && (held[0xA4] || held[0xA5]));
}

short GetKeyState(int vk) { return is_down(vk) ? (short)0x8000 : 0; }

intptr_t CallNextHookEx(void *h, int code, uintptr_t wParam, intptr_t lParam)
{
    (void)h; (void)code; (void)wParam; (void)lParam;
    return 0;
}

/* INPUT: a DWORD type, then the union (aligned as a pointer) whose KEYBDINPUT starts with
   WORD wVk, WORD wScan, DWORD dwFlags. */
uint32_t SendInput(uint32_t count, const unsigned char *inputs, int size)
{
    if (size != (sizeof(void *) == 8 ? 40 : 28)) return 0;
    for (uint32_t i = 0; i < count; i++) {
        const unsigned char *in = inputs + (size_t)i * size, *ki = in + sizeof(void *);
        uint32_t type, flags;
        uint16_t vk, scan;
        memcpy(&type, in, 4); memcpy(&vk, ki, 2); memcpy(&scan, ki + 2, 2); memcpy(&flags, ki + 4, 4);
        if (type != 1 || (flags & 2)) continue;          /* INPUT_KEYBOARD key-downs only */
        if (flags & 4) add(scan);                         /* KEYEVENTF_UNICODE */
        else if (vk == 0x08 && len) len--;                /* VK_BACK */
    }
    return count;
}

/* The character a passed-on key types into the text line, or 0. */
static WCHAR own_char(int vk)
{
    int shift = is_down(0x10);     /* not GetKeyState: libkernel32.so exports one too */
    if (vk >= 'A' && vk <= 'Z') return shift ? vk : vk + 32;
    if (vk >= '0' && vk <= '9' && !shift) return vk;
    if (vk == 0x20) return ' ';
    if (vk == 0xBF) return shift ? '?' : '/';
    return 0;
}

static void key(int vk, int down)
{
    struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } k = { (uint32_t)vk, 0, down ? 0 : 0x80, 0, 0 };
    held[vk & 0xFF] = down;
    HOOKPROC h = hook;
    intptr_t r = h ? h(0, down ? 0x100 : 0x101, (intptr_t)&k) : 0;
    WCHAR c = own_char(vk);
    if (down && r == 0 && c) add(c);
}

static void pause_ms(long ms)
{
    struct timespec t = { ms / 1000, ms % 1000 * 1000000L };
    nanosleep(&t, NULL);
}

static void *play(void *path)
{
    FILE *f = fopen(path, "r");
    char text[256], word[16], arg[16];
    len = 0;
    while (f && fgets(text, sizeof text, f)) {
        if (sscanf(text, "%15s %15s", word, arg) != 2) continue;
        if (!strcmp(word, "wait")) { pause_ms(strtol(arg, NULL, 10)); continue; }
        pause_ms(30);
        if (!strcmp(word, "down") || !strcmp(word, "up")) key((int)strtol(arg, NULL, 16), word[0] == 'd');
    }
    if (f) fclose(f);
    char out[sizeof line / sizeof *line * 3 + 1];
    line[len] = 0;                      /* the line keeps one unit spare */
    to_utf8(line, out, sizeof out);
    const char *typed = getenv("MANTRAKEY_TYPED");
    FILE *o = typed ? fopen(typed, "wb") : NULL;
    if (o) { fputs(out, o); fclose(o); }
    else { printf("typed: %s\n", out); fflush(stdout); }
    free(path);
    return NULL;
}

void *SetWindowsHookExW(int id, HOOKPROC proc, void *module, uint32_t thread)
{
    (void)module; (void)thread;
    if (id != 13 || !proc) return NULL;    /* WH_KEYBOARD_LL only */
    hook = proc;
    const char *script = getenv("MANTRAKEY_KEYS");
    pthread_t t;
    if (script && *script && pthread_create(&t, NULL, play, strdup(script)) == 0) pthread_detach(t);
    return (void *)proc;
}

int UnhookWindowsHookEx(void *h)
{
    if (!h || h != (void *)hook) return 0;
    hook = NULL;
    return 1;
}
