"""Heightmap work for import_zip.ps1, done with Pillow.

python heightmap.py check <png>        prints width=, height=, mode=, min= and max= of the heightmap
python heightmap.py convert <png> <asc> writes it as an ESRI ASCII grid, top row first

A failure is one line on standard error and exit code 1.
"""
import sys

from PIL import Image

GRAYSCALE = ("L", "I", "I;16", "I;16B", "I;16L")


def load(path):
    image = Image.open(path)
    if image.mode not in GRAYSCALE:
        raise ValueError("mode %s is not an 8 or 16 bit grayscale heightmap" % image.mode)
    return image


def check(png):
    image = load(png)
    low, high = image.getextrema()
    print("width=%d height=%d mode=%s min=%d max=%d" % (image.width, image.height, image.mode, low, high))


def convert(png, asc):
    image = load(png)
    values = list(image.getdata())
    width = image.width
    with open(asc, "w", newline="\n") as out:
        out.write("ncols %d\nnrows %d\nxllcorner 0\nyllcorner 0\ncellsize 1\n" % (width, image.height))
        for top in range(0, len(values), width):
            out.write(" ".join(str(v) for v in values[top:top + width]) + "\n")


def main(command, *paths):
    {"check": check, "convert": convert}[command](*paths)


if __name__ == "__main__":
    try:
        main(*sys.argv[1:])
    except Exception as error:
        sys.stderr.write("heightmap.png: %s\n" % (error,))
        sys.exit(1)
