/*
 * Three WPF value converters for one-way bindings. One turns an Icon into a frozen BitmapImage by
 * re-encoding it as PNG in memory. One decodes a byte array into a BitmapImage and falls back to a
 * default avatar when that fails. One formats a byte count as a short size string. None of them
 * converts back: two throw and one returns null.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace FenbeRia
{
	[ValueConversion(typeof(Bitmap), typeof(Icon))]
	public class IconConverter : IValueConverter
	{
		/// <summary>
		/// Goes from Icon to a GDI+ Bitmap, then to PNG bytes in a MemoryStream, then to a
		/// BitmapImage. A value that is not an Icon becomes null, and the ToBitmap call then
		/// throws.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			Icon convertIcon = value as Icon;
			Bitmap bm = convertIcon.ToBitmap();

			MemoryStream ms = new MemoryStream();
			bm.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

			BitmapImage bmImage = new BitmapImage();

			bmImage.BeginInit();
			bmImage.StreamSource = ms;
			bmImage.EndInit();
			// Freezing makes the image read-only, so the binding can use it on threads other than
			// the one that built it.
			bmImage.Freeze();

			return bmImage;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}
	}

	public class ImageConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            try
            {
                // Any failure in this block lands in the catch and yields the default avatar
                // instead. That covers a null or non-byte-array value and bytes that EndInit
                // cannot decode.
                byte[] avatarBytes = value as byte[];
                BitmapImage bmImage = new BitmapImage();

                bmImage.BeginInit();
                bmImage.StreamSource = new MemoryStream(avatarBytes);
                bmImage.EndInit();
                return bmImage;
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Exception caught, " + e.Message);
                // The fallback is a base64 string held by AvatarManager; if it too fails to
                // decode, the exception leaves the converter.
                byte[] avatarBytes = System.Convert.FromBase64String(AvatarManager.Instance.DefaultAndroidAvatar);
                BitmapImage bmImage = new BitmapImage();

                bmImage.BeginInit();
                bmImage.StreamSource = new MemoryStream(avatarBytes);
                bmImage.EndInit();
                return bmImage;
            }
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

    public class SizeStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // The value must be a boxed long; any other type makes the cast throw and the
                // result is "0B".
                long size = (long)value;
                long[] data = new long[4];
                // Splits the size into whole gigabytes, then the megabytes, kilobytes and bytes
                // left over within the next larger unit, so each of the last three is below 1024.
                data[0] = size / 1024 / 1024 / 1024;
                data[1] = (size % (1024 * 1024 * 1024)) / 1024 / 1024;
                data[2] = (size % (1024 * 1024)) / 1024;
                data[3] = (size % 1024);

                string unit = "B";
                for (int i = 0; i < 3; i++)
                {
                    if (data[i] != 0 && i < 3)
                    {
                        switch (i)
                        {
                            case 0:
                                unit = "G"; break;
                            case 1:
                                unit = "M"; break;
                            case 2:
                                unit = "K"; break;
                        }
                        // Uses the largest non-zero unit with one truncated decimal taken from the
                        // next smaller part. For example, 1536 bytes gives data {0,0,1,512}, so 1
                        // and 512*10/1024 = 5 make "1.5K".
                        return data[i].ToString() + "." + (data[i + 1] * 10 / 1024).ToString() + unit;
                    }
                }
                // Sizes below 1024 bytes get no decimal: 500 gives "500B".
                return data[3].ToString() + "B";
            }
            catch
            {
                return "0B";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
