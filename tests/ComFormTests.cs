using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace BhtYmRcv.Tests {
	// ComForm を Program と同じく Application.Run で動かし、socat の pty 対の相手にハンディターミナルの代わりを置く
	[TestFixture]
	public class ComFormTests {
		static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../.."));
		static readonly string Sample = Path.Combine(Root, "stubs/sample");

		[Test]
		public void ポートを開けなければ警告して閉じる() {
			DataTable table = new DataTable();
			CollectionAssert.AreEqual(new[] { "通信ポートをオープンできません。" }, RunForm("/no/such/port", table, false));
			Assert.AreEqual(0, table.Columns.Count);
			Assert.AreEqual(0, table.Rows.Count);
		}

		[Test]
		public void サンプルを受信してテーブルにする() {
			DataTable table = new DataTable();
			using (Line line = new Line()) {
				line.Send(Path.Combine(Sample, "SAMPLE.FLD"), Path.Combine(Sample, "SAMPLE.DAT"));
				CollectionAssert.IsEmpty(RunForm(line.Port, table, false));
				Assert.AreEqual(0, line.TerminalExit());
			}
			CollectionAssert.AreEqual(new[] { "F1 ( 6桁 )", "F2 ( 12桁 )", "F3 ( 4桁 )" }, ColumnNames(table));
			Assert.AreEqual(3, table.Rows.Count);
			CollectionAssert.AreEqual(new[] { "000001", "りんご      ", "0012" }, table.Rows[0].ItemArray);
			CollectionAssert.AreEqual(new[] { "000002", "みかん箱    ", "0003" }, table.Rows[1].ItemArray);
			CollectionAssert.AreEqual(new[] { "000003", "ﾊﾞﾅﾅ        ", "0120" }, table.Rows[2].ItemArray);
		}

		[Test]
		public void ブロックをまたぐレコードも全て受信する() {
			// 30 バイトのレコード 60 件 = 1800 バイト: STX 1 ブロックと SOH 7 ブロック
			StringBuilder dat = new StringBuilder();
			for (int i = 0; i < 60; i += 1) {
				dat.Append(i.ToString("D5") + "品目" + i.ToString("D16") + "abc\r\n");
			}
			DataTable table = new DataTable();
			using (Line line = new Line()) {
				line.Send(dat.ToString(), 1800, 60, "5 20 3");
				CollectionAssert.IsEmpty(RunForm(line.Port, table, false));
				Assert.AreEqual(0, line.TerminalExit());
			}
			Assert.AreEqual(60, table.Rows.Count);
			for (int i = 0; i < 60; i += 1) {
				CollectionAssert.AreEqual(new[] { i.ToString("D5"), "品目" + i.ToString("D16"), "abc" }, table.Rows[i].ItemArray);
			}
		}

		[Test]
		public void 待機中の中断で閉じて端末にCANを送る() {
			DataTable table = new DataTable();
			using (Line line = new Line()) {
				line.Send(Path.Combine(Sample, "SAMPLE.FLD"), Path.Combine(Sample, "SAMPLE.DAT"));
				CollectionAssert.IsEmpty(RunForm(line.Port, table, true));
				Assert.AreNotEqual(0, line.TerminalExit());
				StringAssert.Contains("CAN", line.TerminalError);
			}
			Assert.AreEqual(0, table.Rows.Count);
		}

		[TestCase(73, "6 12 4")]		// サイズ 73 はレコード数 3 で割り切れない
		[TestCase(66, "6  12 4")]		// 桁数の間の空白が二つ（数値でない桁数）
		public void フィールド情報の誤りはエラー表示してCANを送る(int size, string widths) {
			DataTable table = new DataTable();
			using (Line line = new Line()) {
				line.Send("000001abc", size, 3, widths);
				CollectionAssert.AreEqual(new[] { "フィールド情報エラー！！" }, RunForm(line.Port, table, false));
				Assert.AreNotEqual(0, line.TerminalExit());
				StringAssert.Contains("CAN", line.TerminalError);
			}
			Assert.AreEqual(0, table.Columns.Count);
			Assert.AreEqual(0, table.Rows.Count);
		}

		static string[] ColumnNames(DataTable table) {
			string[] names = new string[table.Columns.Count];
			for (int i = 0; i < names.Length; i += 1) {
				names[i] = table.Columns[i].ColumnName;
			}
			return names;
		}

		// ComForm を STA スレッドで Application.Run し、出たメッセージボックスの文字列を集めて閉じる。
		// 別スレッドからのコントロール操作は例外にする。60 秒で閉じなければ閉じさせて失敗にする
		static List<string> RunForm(string port, DataTable table, bool cancel) {
			List<string> boxes = new List<string>();
			List<Form> seen = new List<Form>();
			ComForm form = null;
			Control.CheckForIllegalCrossThreadCalls = true;
			Thread ui = new Thread(delegate () {
				form = new ComForm(port, 115200, table);
				if (cancel) {
					form.Shown += delegate { ((Button)form.Controls["中断Btn"]).PerformClick(); };
				}
				Application.Run(form);
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			DateTime limit = DateTime.Now.AddSeconds(60);
			while (!ui.Join(100)) {
				if (DateTime.Now > limit) {
					form.BeginInvoke((MethodInvoker)form.Close);
					ui.Join(10000);
					Assert.Fail("ComForm が閉じない");
				}
				try {
					foreach (Form f in Application.OpenForms) {
						if (f.GetType().Name == "MessageBoxForm" && f.IsHandleCreated && !seen.Contains(f)) {
							seen.Add(f);
							boxes.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
							f.BeginInvoke((MethodInvoker)f.Close);
						}
					}
				} catch (InvalidOperationException) {						// 別スレッドで一覧が変わった
				}
			}
			return boxes;
		}

		// socat の pty 対と、その一端で送信するハンディターミナルの代わり（bin/HandyTerminal.exe）
		sealed class Line : IDisposable {
			readonly string dir = Path.Combine(Path.GetTempPath(), "bhtymrcv-" + Guid.NewGuid().ToString("N"));
			readonly Process socat;
			Process terminal;
			public string Port { get { return Path.Combine(dir, "rcv"); } }
			public string TerminalError;

			public Line() {
				Directory.CreateDirectory(dir);
				socat = Start("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + dir + "/ht");
				for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(dir + "/ht")); i += 1) {
					Thread.Sleep(50);
				}
			}

			public void Send(string fld, string dat) {
				terminal = Start("mono", "\"" + Root + "/bin/HandyTerminal.exe\" " + dir + "/ht \"" + fld + "\" \"" + dat + "\"");
			}

			// FIELDS.FLD と RECORDS.DAT（Shift-JIS）を作って送る
			public void Send(string records, int size, int count, string widths) {
				Encoding sjis = Encoding.GetEncoding("shift-jis");
				File.WriteAllBytes(dir + "/FIELDS.FLD", sjis.GetBytes("file\tRECORDS.DAT\r\nsize\t" + size + "\r\nrecords\t" + count + "\r\nfields\t" + widths + "\r\n"));
				File.WriteAllBytes(dir + "/RECORDS.DAT", sjis.GetBytes(records));
				Send(dir + "/FIELDS.FLD", dir + "/RECORDS.DAT");
			}

			static Process Start(string file, string args) {
				ProcessStartInfo psi = new ProcessStartInfo(file, args);
				psi.UseShellExecute = false;
				psi.RedirectStandardError = true;
				return Process.Start(psi);
			}

			public int TerminalExit() {
				Assert.IsTrue(terminal.WaitForExit(10000), "ハンディターミナルが終了しない");
				TerminalError = terminal.StandardError.ReadToEnd();
				return terminal.ExitCode;
			}

			public void Dispose() {
				foreach (Process p in new[] { terminal, socat }) {
					if (p != null && !p.HasExited) {
						p.Kill();
					}
				}
				Directory.Delete(dir, true);
			}
		}
	}
}
