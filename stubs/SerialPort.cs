// 代替品（スタブ）: System.IO.Ports.SerialPort の代わり。Windows 以外でのみ BhtYmRcv.exe に組み込む
// （Windows では本物の SerialPort を使う）。Mono の SerialPort は DataReceived を発生させず、
// 疑似端末 (pty) を開けないため、PortName をファイルとして開き、受信スレッドが読んだデータを
// 通信速度どおりの時間 (1 バイト 10 ビット) だけ遅らせてから渡し、DataReceived を発生させる。
// ComForm が使うメンバーだけを持つ。
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace System.IO.Ports {
	public class SerialPort : Component {
		private FileStream stream;										// 開いているポート（受信用）
		private FileStream output;										// 送信用（受信とバッファを共有しないよう別に開く）
		private Queue<byte> rcvData = new Queue<byte>();				// 受信済みデータ

		public SerialPort(IContainer container) {
			container.Add(this);
		}

		public string PortName { get; set; }
		public int BaudRate { get; set; }
		public bool IsOpen { get { return stream != null; } }

		public event SerialDataReceivedEventHandler DataReceived;
		public event SerialErrorReceivedEventHandler ErrorReceived;		// 回線エラーは起きないので発生しない

		public void Open() {
			output = new FileStream(PortName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
			stream = new FileStream(PortName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
			Thread reader = new Thread(ReadLoop);
			reader.IsBackground = true;
			reader.Start(stream);
		}

		public void Close() {
			FileStream s = stream;
			stream = null;												// 以後は受信を渡さない
			if (s != null) {
				s.Dispose();
				output.Dispose();
			}
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				Close();
			}
			base.Dispose(disposing);
		}

		public int BytesToRead {
			get { lock (rcvData) { return rcvData.Count; } }
		}

		public int Read(byte[] buffer, int offset, int count) {
			int n = 0;
			lock (rcvData) {
				while (n < count && rcvData.Count > 0) {
					buffer[offset + n] = rcvData.Dequeue();
					n += 1;
				}
			}
			return n;
		}

		public void Write(byte[] buffer, int offset, int count) {
			output.Write(buffer, offset, count);
			output.Flush();
		}

		// 受信スレッド: 読んだ n バイトは n x 10 / BaudRate 秒後（ミリ秒に切り上げ）に受信済みとする
		private void ReadLoop(object port) {
			FileStream s = (FileStream)port;
			byte[] buf = new byte[4096];
			try {
				int n;
				while ((n = s.Read(buf, 0, buf.Length)) > 0) {
					Thread.Sleep((int)(((long)n * 10000 + BaudRate - 1) / BaudRate));
					if (stream != s) {
						break;
					}
					lock (rcvData) {
						for (int i = 0; i < n; i += 1) {
							rcvData.Enqueue(buf[i]);
						}
					}
					SerialDataReceivedEventHandler handler = DataReceived;
					if (handler != null) {
						handler(this, null);									// 引数は ComForm では使わない
					}
				}
			} catch (IOException) {									// 相手側が閉じた
			} catch (ObjectDisposedException) {						// Close された
			}
		}
	}
}
