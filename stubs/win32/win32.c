/* Stand-in for the few Win32 functions WelteToCDR.exe calls that Mono can't give here: gdi32's
 * font enumeration and font tables (CdrFonts) and kernel32's GlobalMemoryStatusEx
 * (CdrHost.PixelBudget). They work on this machine's installed fonts through fontconfig and
 * FreeType, and on its memory through sysinfo. Mapped for WelteToCDR.exe by a Mono dllmap in the
 * test and try folders only. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/sysinfo.h>
#include <fontconfig/fontconfig.h>
#include <ft2build.h>
#include FT_FREETYPE_H
#include FT_TRUETYPE_TABLES_H

typedef uint16_t wchar16;
typedef struct {
  int32_t height, width, escapement, orientation, weight;
  uint8_t italic, underline, strikeout, charset, outprecision, clipprecision, quality, pitchandfamily;
  wchar16 face[32];
} LOGFONTW;
typedef struct { LOGFONTW font; wchar16 full[64], style[32], script[32]; } ENUMLOGFONTEXW;
typedef int (*FONTENUMPROCW)(ENUMLOGFONTEXW *font, void *metric, uint32_t type, void *data);
typedef struct { char family[128]; int weight, italic; } FONT;
typedef struct { FONT *font; } DC;

#define TRUETYPE_FONTTYPE 4
#define GDI_ERROR 0xFFFFFFFFu

static void narrow(const wchar16 *in, char *out, size_t size) {
  size_t n = 0;
  for (; *in && n + 4 < size; in++) {
    unsigned c = *in;
    if (c < 0x80) out[n++] = (char)c;
    else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
    else { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
  }
  out[n] = 0;
}

static void widen(const char *in, wchar16 *out, size_t count) {
  size_t n = 0;
  const unsigned char *s = (const unsigned char *)in;
  while (*s && n + 1 < count) {
    unsigned c = *s++;
    if (c >= 0xE0 && s[0] && s[1]) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
    else if (c >= 0xC0 && s[0]) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s += 1; }
    out[n++] = (wchar16)c;
  }
  out[n] = 0;
}

/* How many family names a face carries: the plain face of a family has one, its condensed or
 * light relatives more. Both functions below prefer the plain one, so they agree on the face. */
static int Names(FcPattern *face) {
  FcChar8 *name;
  int n = 0;
  while (FcPatternGetString(face, FC_FAMILY, n, &name) == FcResultMatch) n++;
  return n;
}

void *CreateCompatibleDC(void *hdc) { (void)hdc; return calloc(1, sizeof(DC)); }
int DeleteDC(void *hdc) { free(hdc); return 1; }

/* The installed faces of the family the LOGFONT names, one call of proc each, as TrueType. */
int EnumFontFamiliesExW(void *hdc, LOGFONTW *wanted, FONTENUMPROCW proc, void *data, uint32_t flags) {
  char family[128];
  int result = 1;
  (void)hdc; (void)flags;
  narrow(wanted->face, family, sizeof family);
  FcPattern *pattern = FcPatternBuild(NULL, FC_FAMILY, FcTypeString, family, (char *)0);
  FcObjectSet *objects = FcObjectSetBuild(FC_FAMILY, FC_STYLE, FC_WEIGHT, FC_SLANT, FC_FONTFORMAT, (char *)0);
  FcFontSet *set = FcFontList(NULL, pattern, objects);
  for (int names = 1; set && names <= 16 && result; names++)
  for (int i = 0; i < set->nfont && result; i++) {
    if (Names(set->fonts[i]) != names) continue;
    FcChar8 *style = NULL, *format = NULL;
    int weight = FC_WEIGHT_REGULAR, slant = FC_SLANT_ROMAN;
    FcPatternGetInteger(set->fonts[i], FC_WEIGHT, 0, &weight);
    FcPatternGetInteger(set->fonts[i], FC_SLANT, 0, &slant);
    FcPatternGetString(set->fonts[i], FC_STYLE, 0, &style);
    if (FcPatternGetString(set->fonts[i], FC_FONTFORMAT, 0, &format) != FcResultMatch ||
        (strcmp((char *)format, "TrueType") && strcmp((char *)format, "CFF"))) continue;
    ENUMLOGFONTEXW font;
    memset(&font, 0, sizeof font);
    font.font = *wanted;
    font.font.weight = FcWeightToOpenType(weight);
    font.font.italic = slant != FC_SLANT_ROMAN;
    widen(style ? (char *)style : "Regular", font.style, 32);
    result = proc(&font, NULL, TRUETYPE_FONTTYPE, data);
  }
  if (set) FcFontSetDestroy(set);
  FcObjectSetDestroy(objects);
  FcPatternDestroy(pattern);
  return result;
}

void *CreateFontIndirectW(LOGFONTW *wanted) {
  FONT *font = calloc(1, sizeof(FONT));
  narrow(wanted->face, font->family, sizeof font->family);
  font->weight = wanted->weight;
  font->italic = wanted->italic;
  return font;
}

void *SelectObject(void *hdc, void *object) {
  DC *dc = hdc;
  void *old = dc->font;
  dc->font = object;
  return old;
}

int DeleteObject(void *object) { free(object); return 1; }

/* The selected font's face of that family nearest its weight and slant, opened with FreeType. */
static FT_Face Open(FT_Library library, FONT *font) {
  FcPattern *pattern = FcPatternBuild(NULL, FC_FAMILY, FcTypeString, font->family, (char *)0);
  FcObjectSet *objects = FcObjectSetBuild(FC_FAMILY, FC_FILE, FC_INDEX, FC_WEIGHT, FC_SLANT, (char *)0);
  FcFontSet *set = FcFontList(NULL, pattern, objects);
  FT_Face face = NULL;
  int best = -1, distance = 1 << 30;
  for (int i = 0; set && i < set->nfont; i++) {
    int weight = FC_WEIGHT_REGULAR, slant = FC_SLANT_ROMAN;
    FcPatternGetInteger(set->fonts[i], FC_WEIGHT, 0, &weight);
    FcPatternGetInteger(set->fonts[i], FC_SLANT, 0, &slant);
    int d = (abs(FcWeightToOpenType(weight) - font->weight) + ((slant != FC_SLANT_ROMAN) != font->italic) * 10000) * 16 + Names(set->fonts[i]);
    if (d < distance) { distance = d; best = i; }
  }
  FcChar8 *file;
  int index = 0;
  if (best >= 0 && FcPatternGetString(set->fonts[best], FC_FILE, 0, &file) == FcResultMatch) {
    FcPatternGetInteger(set->fonts[best], FC_INDEX, 0, &index);
    if (FT_New_Face(library, (char *)file, index, &face)) face = NULL;
  }
  if (set) FcFontSetDestroy(set);
  FcObjectSetDestroy(objects);
  FcPatternDestroy(pattern);
  return face;
}

/* GDI's table tag holds the four letters in memory order; FreeType's reads them big-endian. */
uint32_t GetFontData(void *hdc, uint32_t table, uint32_t offset, uint8_t *buffer, uint32_t length) {
  DC *dc = hdc;
  FT_Library library;
  uint32_t result = GDI_ERROR;
  if (!dc || !dc->font || FT_Init_FreeType(&library)) return GDI_ERROR;
  FT_Face face = Open(library, dc->font);
  FT_ULong tag = ((table & 0xFF) << 24) | ((table >> 8 & 0xFF) << 16) | ((table >> 16 & 0xFF) << 8) | (table >> 24), size = 0;
  if (face && !FT_Load_Sfnt_Table(face, tag, 0, NULL, &size) && offset <= size) {
    FT_ULong count = size - offset;
    if (!buffer || length == 0) result = (uint32_t)count;
    else {
      if (count > length) count = length;
      result = FT_Load_Sfnt_Table(face, tag, offset, buffer, &count) ? GDI_ERROR : (uint32_t)count;
    }
  }
  if (face) FT_Done_Face(face);
  FT_Done_FreeType(library);
  return result;
}

typedef struct {
  uint32_t length, load;
  uint64_t totalPhys, availPhys, totalPageFile, availPageFile, totalVirtual, availVirtual, availExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *status) {
  struct sysinfo info;
  if (status->length != sizeof(MEMORYSTATUSEX) || sysinfo(&info)) return 0;
  uint64_t unit = info.mem_unit;
  status->totalPhys = info.totalram * unit;
  status->availPhys = (info.freeram + info.bufferram) * unit;
  status->load = (uint32_t)(100 - status->availPhys * 100 / status->totalPhys);
  status->totalPageFile = (info.totalram + info.totalswap) * unit;
  status->availPageFile = (info.freeram + info.bufferram + info.freeswap) * unit;
  status->totalVirtual = status->availVirtual = (uint64_t)1 << 47;
  status->availExtendedVirtual = 0;
  return 1;
}
