/*
 * Turns a background image file into an NV12 buffer and passes it to the camera's native
 * background-replacement call, or switches that replacement off. SetBackgroundReplacement drives
 * the path. Get0DegreeBitmap loads the file, applies its EXIF orientation and scales it to 1920 x
 * 1080. BitmapToNv12 converts the pixels to a Y plane followed by interleaved chroma averaged over
 * 2 x 2 blocks. ReplaceBackground then hands the array to the native library. Switching off skips
 * the image work and sends a one-byte array, and any exception in the path is logged rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using MIRIVO.Cross.SmartCamera;
using MIRIVO.Cross.Logging;
using System.Runtime.InteropServices;
using System.IO;


namespace MIRIVO.Bg.SmartCamera.Model
{
    public static class BackgroundReplaceHelper
    {
        private const int _fhdWidth = 1920;
        private const int _fhdHeight = 1080;
        /// <summary>
        /// Maps the settings flag to the 1 or 0 switch value the native call takes. It is only read
        /// inside the isOn branch, so in practice it yields 1.
        /// </summary>
        private static readonly Dictionary<bool, uint> _switchSelector = new Dictionary<bool, uint>
        {
            { true, 1},
            { false, 0}
        };

        /// <summary>
        /// Equal to 1280 x 720 x 3 / 2, the NV12 size of an HD frame: the copy in ReplaceBackground
        /// takes that many bytes from the front of the full HD image.
        /// </summary>
        private const int standardIpuAcceptImageSize = 1382400;

        /// <summary>
        /// Native entry point that takes the on/off switch and the NV12 bytes. Its long result goes
        /// back through ReplaceBackground and is only logged.
        /// </summary>
        [DllImport("MIRIVO.Bg.IpuLib.dll", EntryPoint = "SetIpuBackgroundReplacement")]
        private static extern long SetIpuBackgroundReplacement(uint onoff, byte[] nv12Img);

        /// <summary>
        /// Reads settings.isOn and, on the on path, settings.bgConcealSettings.filePath. A null
        /// there or an unreadable file raises an exception that the catch below logs, so callers
        /// never see the failure.
        /// </summary>
        public static void SetBackgroundReplacement(CameraFeatureSettings settings)
        {
            try
            {
                if (settings.isOn)
                {
                    var im = Get0DegreeBitmap(settings.bgConcealSettings.filePath);
                    var binaryPlaneDatas = BitmapToNv12(im, false);
                    long res = ReplaceBackground(_switchSelector[settings.isOn], binaryPlaneDatas);

                    BgLoggingHelper.Log(string.Format("BackgroundReplaceHelper.SetBackgroundReplacement On={0}", res), LoggingLevel.Info);
                    im.Dispose();
                }
                else
                {
                    // The off call still needs an array argument. One byte is enough, because
                    // ReplaceBackground makes no unmanaged copy when the switch is 0.
                    long res = ReplaceBackground(0, new byte[1]);
                    BgLoggingHelper.Log(string.Format("BackgroundReplaceHelper.SetBackgroundReplacement Off={0}", res), LoggingLevel.Info);
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log(string.Format("BackgroundReplaceHelper.SetBackgroundReplacement() error: {0}", ex), LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Applies the EXIF orientation (tag 274) so the pixels are upright, then drops the tag so
        /// it is not applied twice. Values outside 1 to 8, and value 1, leave the image as it is.
        /// The copy returned is full HD.
        /// </summary>
        private static Bitmap Get0DegreeBitmap(string sourceImagePath)
        {
            // Loaded from the file, since libgdiplus reads the EXIF tags of a file but not of a
            // stream.
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(sourceImagePath))
            {
                int orientationTag = 274;
                // PropertyIdList is checked first because GetPropertyItem throws when the tag is
                // absent.
                if (Array.IndexOf(image.PropertyIdList, orientationTag) > -1)
                {
                    var orientationValue = image.GetPropertyItem(orientationTag);
                    // Only the first byte of the tag's value is used as the orientation number.
                    int val = orientationValue.Value[0];
                    if (val >= 1 && val <= 8)
                    {
                        RotateFlipType rotateFlipType = RotateFlipType.RotateNoneFlipNone;

                        switch (val)
                        {
                            case 2:
                                rotateFlipType = RotateFlipType.RotateNoneFlipX;
                                break;
                            case 3:
                                rotateFlipType = RotateFlipType.Rotate180FlipNone;
                                break;
                            case 4:
                                rotateFlipType = RotateFlipType.Rotate180FlipX;
                                break;
                            case 5:
                                rotateFlipType = RotateFlipType.Rotate90FlipX;
                                break;
                            // For example, value 6 is turned 90 degrees clockwise to stand
                            // upright.
                            case 6:
                                rotateFlipType = RotateFlipType.Rotate90FlipNone;
                                break;
                            case 7:
                                rotateFlipType = RotateFlipType.Rotate270FlipX;
                                break;
                            case 8:
                                rotateFlipType = RotateFlipType.Rotate270FlipNone;
                                break;
                        }
                        image.RotateFlip(rotateFlipType);
                        image.RemovePropertyItem(orientationTag);

                    }
                }
                // The copy is taken before the image is disposed, which frees the file. It is
                // scaled to full HD, the only size the IPU takes.
                var output = new Bitmap(image, _fhdWidth, _fhdHeight);
                return output;
            }
        }

        /// <summary>
        /// Converts each pixel with the BT.601 full-range (JPEG) formulas into one array of width *
        /// height * 3 / 2 bytes: the Y plane first, then one U,V pair for each 2 x 2 block. For
        /// 1920 x 1080 that is 2,073,600 Y bytes plus 1,036,800 chroma bytes, 3,110,400 in all. The
        /// bitmap is disposed before returning, so the caller must not use it afterwards.
        /// </summary>
        public static byte[] BitmapToNv12(Bitmap bitmap, bool flip)
        {
            var width = bitmap.Width;
            var height = bitmap.Height;
            // U and V are first held at full resolution, one byte per pixel, and are reduced to a
            // quarter later.
            byte[] yData = new byte[width * height];
            byte[] uData = new byte[width * height];
            byte[] vData = new byte[width * height];
            int nv12Length = (width * height * 3) / 2;
            byte[] nv12 = new byte[nv12Length];
            int rgbIndex = 0;

            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    // GetPixel reads one pixel per call, so a full HD image takes 2,073,600 calls.
                    Color pixel = bitmap.GetPixel(col, row);
                    double y = pixel.R * 0.299 + pixel.G * 0.587 + pixel.B * 0.114;
                    double u = pixel.R * -0.168736 + pixel.G * -0.331264 + pixel.B * 0.5 + 128;
                    double v = pixel.R * 0.5 + pixel.G * -0.418688 + pixel.B * -0.081312 + 128;
                    // The clamps keep the byte casts in range, and the casts truncate rather than
                    // round. Pure white gives y = 255 and u = v = 128; floating-point error can
                    // push y just over 255, which the clamp catches.
                    if (y < 0) { y = 0; }
                    if (y > 255) { y = 255; }
                    if (u < 0) { u = 0; }
                    if (u > 255) { u = 255; }
                    if (v < 0) { v = 0; }
                    if (v > 255) { v = 255; }
                    yData[rgbIndex] = (byte)y;
                    uData[rgbIndex] = (byte)u;
                    vData[rgbIndex] = (byte)v;
                    rgbIndex++;
                }
            }

            // With flip, each Y row is written right to left, which mirrors the image horizontally
            // while the rows keep their order.
            if (flip)
            {
                int nv12Index = 0;
                for (int start = 0; start < yData.Length;)
                {
                    for (int index = start + width - 1; index >= start; index--)
                    {
                        nv12[nv12Index++] = yData[index];
                    }
                    start += width;
                }
            }
            else
            {
                yData.CopyTo(nv12, 0);
            }

            // Each chroma byte is the truncated average of the 2 x 2 block whose top-left is j.
            // For example, 100, 101, 101 and 101 give 403 / 4 = 100.75, stored as 100. The loop
            // over i steps two rows at a time and the loop over k two columns, so width 1920 gives
            // 960 values per row pair and 518,400 in total.
            int uIndex = 0;
            var u4 = new byte[(width * height) / 4];
            // The bound stops the loop before the last row, so j + width stays inside the array.
            for (int i = 0; i < uData.Length - width; i += width * 2)
            {
                int j = i;
                for (int k = 0; k < width; k += 2)
                {
                    u4[uIndex++] = (byte)(((float)uData[j] + (float)uData[j + 1] + (float)uData[j + width] + (float)uData[j + width + 1]) / 4);
                    j += 2;
                }
            }
            uIndex = 0;
            var v4 = new byte[(width * height) / 4];
            for (int i = 0; i < vData.Length - width; i += width * 2)
            {
                int j = i;
                for (int k = 0; k < width; k += 2)
                {
                    v4[uIndex++] = (byte)(((float)vData[j] + (float)vData[j + 1] + (float)vData[j + width] + (float)vData[j + width + 1]) / 4);
                    j += 2;
                }
            }


            // merge u and v as UV interleaved
            uIndex = yData.Length;
            if (flip)
            {
                // Chroma rows hold width / 2 pairs each. They are mirrored the same way as the Y
                // rows so colour stays aligned with luma.
                for (int start = 0; start < u4.Length;)
                {
                    for (int index = start + (width / 2) - 1; index >= start; index--)
                    {
                        nv12[uIndex++] = u4[index];
                        nv12[uIndex++] = v4[index];
                    }
                    start += width / 2;
                }
            }
            else
            {
                for (int i = 0; i < u4.Length; i++)
                {
                    nv12[uIndex++] = u4[i];
                    nv12[uIndex++] = v4[i];
                }
            }

            bitmap.Dispose();
            return nv12;
        }

        /// <summary>
        /// The native call always receives the managed array. The unmanaged copy is made and freed
        /// around it, and Marshal.Copy throws if the array is shorter than
        /// standardIpuAcceptImageSize; the copy is freed then too.
        /// </summary>
        private static long ReplaceBackground(uint onOff, byte[] nv12Img)
        {
            long res;
            if (onOff == 1)
            {
                IntPtr unmanagedCopy = Marshal.AllocHGlobal(standardIpuAcceptImageSize);
                try
                {
                    Marshal.Copy(nv12Img, 0, unmanagedCopy, standardIpuAcceptImageSize);
                    res = SetIpuBackgroundReplacement(onOff, nv12Img);
                }
                finally
                {
                    Marshal.FreeHGlobal(unmanagedCopy);
                }
            }
            else
            {
                res = SetIpuBackgroundReplacement(onOff, nv12Img);
            }
            return res;
        }

    }
}
