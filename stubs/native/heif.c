/* Stand-in for the maker's native HEIF decoder (heif), which can't be had: it decodes with
 * Debian's libheif into the ImageData layout that HEIF.cs declares. Pixels come in the byte
 * order GDI+ keeps for Format32bppArgb (B, G, R, A) and Format24bppRgb (B, G, R), in rows of
 * 4-byte aligned stride; libheif applies the image's rotation, so none is left to apply. */
#include <libheif/heif.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

enum { RGB24 = 1, ARGB32 = 2 };

typedef struct {
	int Width, Height, Stride, format, rotation;
	uint8_t *bits;
	int ExifSize;
	uint8_t *ExifData;
} ImageData;

typedef int (*ReadStreamProc)(void *hstream, uint8_t *buffer, int count);
typedef int64_t (*SeekStreamProc)(void *hstream, int64_t offset, int origin);

static int decode(struct heif_context *ctx, int format, ImageData **out)
{
	struct heif_image_handle *handle = NULL;
	struct heif_image *image = NULL;
	int ok = 0, channels = format == RGB24 ? 3 : 4;
	*out = NULL;
	if (heif_context_get_primary_image_handle(ctx, &handle).code != heif_error_Ok)
		return 0;
	if (heif_decode_image(handle, &image, heif_colorspace_RGB,
			format == RGB24 ? heif_chroma_interleaved_RGB : heif_chroma_interleaved_RGBA, NULL).code == heif_error_Ok) {
		int src_stride, w = heif_image_get_width(image, heif_channel_interleaved);
		int h = heif_image_get_height(image, heif_channel_interleaved);
		const uint8_t *src = heif_image_get_plane_readonly(image, heif_channel_interleaved, &src_stride);
		ImageData *data = malloc(sizeof *data);
		memset(data, 0, sizeof *data);
		data->Width = w;
		data->Height = h;
		data->Stride = (w * channels + 3) & ~3;
		data->format = format;
		data->bits = malloc((size_t)data->Stride * h);
		for (int y = 0; y < h; y++) {
			const uint8_t *s = src + (size_t)y * src_stride;
			uint8_t *d = data->bits + (size_t)y * data->Stride;
			for (int x = 0; x < w; x++, s += channels, d += channels) {
				d[0] = s[2];
				d[1] = s[1];
				d[2] = s[0];
				if (channels == 4)
					d[3] = s[3];
			}
		}
		heif_item_id exif;
		if (heif_image_handle_get_list_of_metadata_block_IDs(handle, "Exif", &exif, 1) == 1) {
			data->ExifSize = (int)heif_image_handle_get_metadata_size(handle, exif);
			data->ExifData = malloc(data->ExifSize);
			heif_image_handle_get_metadata(handle, exif, data->ExifData);
		}
		*out = data;
		ok = 1;
		heif_image_release(image);
	}
	heif_image_handle_release(handle);
	return ok;
}

int DecodeImageData(const char *path, int format, ImageData **out)
{
	struct heif_context *ctx = heif_context_alloc();
	int ok = heif_context_read_from_file(ctx, path, NULL).code == heif_error_Ok && decode(ctx, format, out);
	heif_context_free(ctx);
	return ok;
}

/* Reads the whole stream through the managed callbacks, then decodes it from memory. */
int DecodeImageData2(void *hstream, int format, ReadStreamProc readproc, SeekStreamProc seekproc, ImageData **out)
{
	int64_t size = seekproc(hstream, 0, 2), done = 0;
	int n = 1, ok = 0;
	*out = NULL;
	if (size <= 0 || seekproc(hstream, 0, 0) != 0)
		return 0;
	uint8_t *buffer = malloc((size_t)size);
	while (done < size && n > 0) {
		n = readproc(hstream, buffer + done, (int)(size - done > (1 << 30) ? (1 << 30) : size - done));
		done += n > 0 ? n : 0;
	}
	if (done == size) {
		struct heif_context *ctx = heif_context_alloc();
		ok = heif_context_read_from_memory(ctx, buffer, (size_t)size, NULL).code == heif_error_Ok && decode(ctx, format, out);
		heif_context_free(ctx);
	}
	free(buffer);
	return ok;
}

/* Frees what decoding allocated; the structure itself is the caller's marshalled copy. */
int FreeImageData(ImageData *data)
{
	if (data == NULL)
		return 0;
	free(data->bits);
	free(data->ExifData);
	return 1;
}
