/*
 * Minimal receiver that runs the fetch round trip without saving anything: for a plain ID list it
 * requests only the first ID, then logs the first chunk of the reply as UTF-8 text and marks that
 * ID done. The item-array overloads do nothing.
 */
using System;
using System.Text;
using System.IO;

namespace FenbeRia.CamelLib.Module
{
	public class TestReceiver : IReceiver
	{
		public TestReceiver(String dev, IReceiverCallback cb) : base(dev, cb)
		{

		}

		protected override void HandleBackupRequestInternal(String[] ids)
		{
			// Only ids[0] is read, so ids must hold at least one entry.
			FetchData(ids[0]);
		}

		protected override void HandleBackupRequestInternal(BackupConts.PushArrayItem[] ids)
		{
		}

		protected override void HandleBackupRequestInternal(BackupConts.PushArrayItem[] ids, String ip, Newtonsoft.Json.Linq.JObject data)
		{
		}

		public override void OnFetchResult(String name, String id, int err, long size, Stream stream)
		{
		}

		public override void OnFetchResult(String id, int err, long size, Stream stream)
		{
			Logger.Instance.Error(string.Format("fetch {0}: error {1},  size {2}", id, err, size));

			this.OnProgress(id, 50, "receiving ...");

			// A non-zero err reports nothing, so the ID stays in leftFiles and the batch does not
			// complete.
			if (err == 0) {
				byte[] buffer = new byte[1024];

				try {
					int len = stream.Read(buffer, 0, buffer.Length);
					if (len > 0) {
						String msg = Encoding.UTF8.GetString(buffer, 0, len);
						Logger.Instance.Info(msg);
						this.OnProgress(id, 100, "ok");
					} else {
						this.OnError(id, "no data");
					}

				} catch (Exception e) {
					Logger.Instance.Error(e.StackTrace);
					this.OnError(id, e.Message);
				}

			}
		}
	}
}
