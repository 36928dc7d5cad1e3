/*
 * Stand-in for the Windows Video for Windows AVIFile library (avifil32.dll) on Linux, built as
 * libavifil32.so. It holds only the functions that AVIPlayer.AVI declares. It reads the RIFF AVI
 * itself: the first stream of type 'vids', its BITMAPINFOHEADER and that stream's frame chunks in
 * 'movi'. Only uncompressed 24-bit frames (BI_RGB) are handed out, as a packed DIB (the header and
 * the bottom-up rows, 4-byte aligned) at an address below 2 GiB, since the caller keeps it in an
 * int. Every handle is the number of a slot, 1 and up.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>

#ifndef MAP_FIXED_NOREPLACE
#define MAP_FIXED_NOREPLACE 0x100000
#endif

#define SLOTS 16
#define AVIERR_OK 0
#define AVIERR_ERROR (-1)

typedef struct {
	int32_t biSize, biWidth, biHeight;
	int16_t biPlanes, biBitCount;
	int32_t biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

typedef struct {
	FILE *file;
	int stream;                     /* number of the video stream, -1 for none */
	int start;                      /* dwStart of its stream header */
	BITMAPINFOHEADER format;        /* its 'strf' */
	long *offsets;                  /* data offset of each frame chunk */
	uint32_t *sizes;
	int frames, capacity;
	unsigned char *dib;             /* the frame handed out, once AVIStreamGetFrameOpen has run */
	size_t dibLength;
} Slot;

static Slot slots[SLOTS];

static uint32_t u32(const unsigned char *p)
{
	return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

static Slot *slot(intptr_t handle)
{
	return handle >= 1 && handle <= SLOTS && slots[handle - 1].file ? &slots[handle - 1] : NULL;
}

static int addFrame(Slot *s, long offset, uint32_t size)
{
	if (s->frames == s->capacity) {
		s->capacity = s->capacity ? 2 * s->capacity : 64;
		s->offsets = realloc(s->offsets, s->capacity * sizeof(long));
		s->sizes = realloc(s->sizes, s->capacity * sizeof(uint32_t));
		if (!s->offsets || !s->sizes)
			return 0;
	}
	s->offsets[s->frames] = offset;
	s->sizes[s->frames++] = size;
	return 1;
}

/* Walks the chunks from here to end; streams counts the 'strl' lists seen so far. */
static int walk(Slot *s, long end, int *streams, int inMovi)
{
	unsigned char head[12], data[40];

	while (ftell(s->file) + 8 <= end && fread(head, 1, 8, s->file) == 8) {
		uint32_t size = u32(head + 4);
		long body = ftell(s->file), next = body + size + (size & 1);

		if (!memcmp(head, "LIST", 4)) {
			if (size < 4 || fread(head + 8, 1, 4, s->file) != 4)
				return 0;
			int movi = !memcmp(head + 8, "movi", 4);
			if (movi && s->stream < 0)
				return 0;
			if (!walk(s, body + size, streams, inMovi || movi))
				return 0;
		} else if (inMovi) {
			if (head[0] - '0' + 0u < 10 && head[1] - '0' + 0u < 10 && (head[0] - '0') * 10 + head[1] - '0' == s->stream
				&& head[2] == 'd' && (head[3] == 'b' || head[3] == 'c') && !addFrame(s, body, size))
				return 0;
		} else if (!memcmp(head, "strh", 4)) {
			if (size < 32 || fread(data, 1, 32, s->file) != 32)
				return 0;
			if (s->stream < 0 && !memcmp(data, "vids", 4)) {
				s->stream = *streams;
				s->start = (int)u32(data + 28);
			}
			(*streams)++;
		} else if (!memcmp(head, "strf", 4) && s->stream == *streams - 1 && !s->format.biSize) {
			if (size < 40 || fread(data, 1, 40, s->file) != 40)
				return 0;
			memcpy(&s->format, data, 40);
		}
		if (fseek(s->file, next, SEEK_SET))
			return 0;
	}
	return 1;
}

static void release(Slot *s)
{
	if (s->dib)
		munmap(s->dib, s->dibLength);
	fclose(s->file);
	free(s->offsets);
	free(s->sizes);
	memset(s, 0, sizeof(Slot));
}

void AVIFileInit(void)
{
}

void AVIFileExit(void)
{
}

int AVIFileOpen(int *ppfile, const char *szFile, int uMode, int pclsidHandler)
{
	unsigned char head[12];
	int i, streams = 0;
	long end;
	Slot *s;

	(void)uMode;
	(void)pclsidHandler;
	for (i = 0; i < SLOTS && slots[i].file; i++)
		;
	if (i == SLOTS)
		return AVIERR_ERROR;
	s = &slots[i];
	s->stream = -1;
	if (!(s->file = fopen(szFile, "rb")))
		return AVIERR_ERROR;
	if (fread(head, 1, 12, s->file) != 12 || memcmp(head, "RIFF", 4) || memcmp(head + 8, "AVI ", 4)) {
		release(s);
		return AVIERR_ERROR;
	}
	end = 8 + (long)u32(head + 4);
	if (!walk(s, end, &streams, 0) || s->stream < 0 || !s->format.biSize) {
		release(s);
		return AVIERR_ERROR;
	}
	*ppfile = i + 1;
	return AVIERR_OK;
}

int AVIFileGetStream(int pfile, intptr_t *ppavi, int fccType, int lParam)
{
	*ppavi = 0;
	if (!slot(pfile) || memcmp(&fccType, "vids", 4) || lParam != 0)
		return AVIERR_ERROR;
	*ppavi = pfile;
	return AVIERR_OK;
}

int AVIFileRelease(int pfile)
{
	Slot *s = slot(pfile);

	if (s)
		release(s);
	return 0;
}

int AVIStreamRelease(intptr_t pavi)
{
	(void)pavi;
	return 0;
}

int AVIStreamStart(int pavi)
{
	Slot *s = slot(pavi);

	return s ? s->start : -1;
}

int AVIStreamLength(int pavi)
{
	Slot *s = slot(pavi);

	return s ? s->frames : -1;
}

int AVIStreamGetFrameOpen(intptr_t pavi, BITMAPINFOHEADER *lpbiWanted)
{
	Slot *s = slot(pavi);
	BITMAPINFOHEADER *f;
	uintptr_t hint;

	if (!s || s->format.biCompression != 0 || s->format.biBitCount != 24)
		return 0;
	if (lpbiWanted && (lpbiWanted->biCompression != 0 || lpbiWanted->biBitCount != 24))
		return 0;
	f = &s->format;
	f->biSizeImage = (f->biWidth * 3 + 3) / 4 * 4 * abs(f->biHeight);
	if (!s->dib) {
		s->dibLength = sizeof(BITMAPINFOHEADER) + f->biSizeImage;
		for (hint = 0x10000000; !s->dib && hint + s->dibLength < 0x80000000u; hint += 0x1000000) {
			void *p = mmap((void *)hint, s->dibLength, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
			if (p == (void *)hint)
				s->dib = p;
			else if (p != MAP_FAILED)
				munmap(p, s->dibLength);
		}
		if (!s->dib)
			return 0;
	}
	return (int)pavi;
}

int AVIStreamGetFrame(int pgf, int lPos)
{
	Slot *s = slot(pgf);
	BITMAPINFOHEADER *f;
	int frame, row, stride;

	if (!s || !s->dib || lPos < s->start || lPos - s->start >= s->frames)
		return 0;
	/* an empty chunk repeats the frame before it */
	for (frame = lPos - s->start; frame > 0 && !s->sizes[frame]; frame--)
		;
	f = (BITMAPINFOHEADER *)s->dib;
	*f = s->format;
	f->biSize = sizeof(BITMAPINFOHEADER);
	f->biHeight = abs(f->biHeight);
	stride = f->biSizeImage / (f->biHeight ? f->biHeight : 1);
	memset(s->dib + sizeof(BITMAPINFOHEADER), 0, f->biSizeImage);
	if (fseek(s->file, s->offsets[frame], SEEK_SET))
		return 0;
	for (row = 0; row < f->biHeight && (uint32_t)(row + 1) * stride <= s->sizes[frame]; row++) {
		/* a negative height in the file means top-down rows: they are turned bottom-up */
		int to = s->format.biHeight < 0 ? f->biHeight - 1 - row : row;
		if (fread(s->dib + sizeof(BITMAPINFOHEADER) + (size_t)to * stride, 1, stride, s->file) != (size_t)stride)
			return 0;
	}
	return (int)(intptr_t)s->dib;
}

int AVIStreamGetFrameClose(int pgf)
{
	Slot *s = slot(pgf);

	if (s && s->dib) {
		munmap(s->dib, s->dibLength);
		s->dib = NULL;
	}
	return 0;
}
