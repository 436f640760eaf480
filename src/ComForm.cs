/*
 * Receives two files in turn from a serial device over a YMODEM-style block protocol and loads
 * them into the caller's DataTable. The protocol uses 128-byte SOH and 1024-byte STX blocks,
 * CRC-16 with polynomial 0x1021, and single-byte 'C', ACK, NAK and CAN replies. The SerialPort
 * DataReceived handler fills one of three 2048-byte buffers; once a packet is complete it queues
 * that buffer on RcvBufQue and signals ArEvent. The RcvLoop thread takes the buffer, steps a state
 * machine, and hands the buffer back through UnUseBufQue. The first file must be a .FLD
 * description whose field widths become columns; the second must match its name and size and is
 * cut into fixed-size records that become rows. EndFlg, read and written only under the RcvSmp
 * semaphore, is how the UI and serial callbacks stop the loop, which then reports Err, closes the
 * port and closes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms;

namespace BhtYmRcv {
	// 通信処理（受信処理）
	public class ComForm : Form {
		/// <summary>
		/// Packets that DataReceived has completed and RcvLoop has not yet processed; every access
		/// locks on the queue itself.
		/// </summary>
		private Queue<byte[]> RcvBufQue;								// 受信データ入力用リングバッファ　
		/// <summary>
		/// Spare buffers: DataReceived takes one when it hands off RxBuf, and RcvLoop returns each
		/// processed buffer here. The three buffers therefore circulate between RxBuf, this queue
		/// and RcvBufQue.
		/// </summary>
		private Queue<byte[]> UnUseBufQue;								// 受信データバッファ格納用リングバッファ
		/// <summary>
		/// Set by DataReceived, ErrorReceived and FormClosing to wake RcvLoop; RcvLoop resets it
		/// only when RcvBufQue is empty.
		/// </summary>
		private AutoResetEvent ArEvent;									// 自動リセットイベント
		/// <summary>
		/// Created with count 1 of 1, so it acts as a lock around each read and write of EndFlg.
		/// </summary>
		private Semaphore RcvSmp;										// セマフォ  
		/// <summary>
		/// True once a close has been requested from the UI side; RcvLoop then posts no second
		/// Close, and if Err is zero it sends CAN to the device.
		/// </summary>
		private bool CloseFlg;											// ダウンロード終了状態フラグ

		private Thread tRcvDat;											// 受信データ処理スレッド
		private string[] SPort;											// ＣＯＭポート配列
		private string TmpPort;											// Ｇｅｄ／Ｓｅｔ用テンポラリ（ポート名)
		private int TmpSpeed;											// Ｇｅｄ／Ｓｅｔ用テンポラリ (通信速度)
		private string RcvFolder;										// 受信ファイル格納フォルダー
		/// <summary>
		/// Stop request for RcvLoop, set only through EndThread or at the start of RcvLoop, and
		/// read under RcvSmp.
		/// </summary>
		private bool EndFlg;											// 受信処理終了指示フラグ
		/// <summary>
		/// 0 means success. RcvLoop sets 1 to 3, ChkDaHeader sets 4, and GetFldInfo returns 11 to
		/// 17. Any nonzero value at loop end empties the table and shows a message.
		/// </summary>
		private int Err;												// エラー番号
		/// <summary>
		/// Filled by GetYmCRC16T in ComForm_Load before the thread starts; GetYmCRC16 reads it.
		/// </summary>
		private ushort[] crctable = new ushort[256];					// ＣＲＣ演算テーブル
		private byte Cmd;												// 受信コード
		/// <summary>
		/// Block number expected in byte 1 of the next SOH/STX packet; the byte casts in RcvLoop
		/// make it wrap from 255 to 0.
		/// </summary>
		private byte Blk;												// ブロック番号
		/// <summary>
		/// CRC16H and CRC16L hold the result of the last GetYmCRC16 call, compared with the two
		/// bytes after the payload.
		/// </summary>
		private byte CRC16H;											// ＣＲＣ上位バイト
		private byte CRC16L;											// ＣＲＣ下位バイト

		/// <summary>
		/// Each 2048-byte buffer holds one whole STX packet of 1029 bytes.
		/// </summary>
		private byte[] Buf1 = new byte[2048];							// 受信データ格納バッファ
		private byte[] Buf2 = new byte[2048];							// 受信データ格納バッファ
		private byte[] Buf3 = new byte[2048];							// 受信データ格納バッファ
		/// <summary>
		/// Buffer DataReceived is currently filling; iRxN counts its bytes, and RxBuf[0] == 0 means
		/// no packet start has been accepted yet.
		/// </summary>
		private byte[] RxBuf;											// 受信データ処理用バッファ
		/// <summary>
		/// Packet RcvLoop is processing; once dequeued, only that thread touches it until it is
		/// returned to UnUseBufQue.
		/// </summary>
		private byte[] RcvBuf;											// 受信データ取込用バッファ
		/// <summary>
		/// Payload collector: it holds the whole .FLD text in state S02, then the unfinished record
		/// carried between blocks in S05.
		/// </summary>
		private byte[] DatBuf;											// 受信データバッファ
		private byte[] CmdBuf;											// 送信バッファ
		/// <summary>
		/// Bytes accepted as the first byte of a packet; only the first seven entries are searched.
		/// </summary>
		private byte[] CmdDef;											// 受信データ判別用定義データ

		private string RcvFName;										// 受信ファイル名
		private string ChkRcvFName;										// チェック用ファイル名
		/// <summary>
		/// Size announced in the block-0 header of the file now being received; it bounds RcvLength
		/// and trims the last block.
		/// </summary>
		private int FileSize;											// 受信ファイルのデータサイズ
		/// <summary>
		/// Data-file size read from the .FLD "size" line; ChkDaHeader accepts the data file only if
		/// its header announces exactly this value.
		/// </summary>
		private int ChkFileSize;										// チェック用ファイルサイズ 
		private int iRxN;												// 受信データ格納用バッファーインデックス
		private int Records;											// 受信レコード数
		/// <summary>
		/// Sum of all field widths; GetFldInfo accepts RecSize only from RecLen to RecLen + 2.
		/// </summary>
		private int RecLen;												// １レコードの累計桁数
		/// <summary>
		/// Bytes per record, ChkFileSize / Records, including any bytes after the last field.
		/// </summary>
		private int RecSize;											// １レコードバイト数

		private int FldCount;											// フィールド数
		/// <summary>
		/// Width in bytes of each field, taken from the .FLD "fields" line; entry i is table column
		/// i.
		/// </summary>
		private int[] Field = new int[256];								// フィールド桁数

		private int DatLength;											// データ送受信処理用ワーク
		/// <summary>
		/// Payload bytes of the current file stored so far, compared with FileSize to spot the last
		/// block.
		/// </summary>
		private int RcvLength;											// 受信処理用データ長ワーク
		/// <summary>
		/// End of valid data in DatBuf; in S05 it is the length of the partial record left over
		/// after SaveToTable.
		/// </summary>
		private int Eop;												// 受信データ処理位置
		private string ExeFolder;										// システムフォルダーパス
		private System.Data.DataTable DTable;							// データテーブル

		private StringBuilder strb;										// 一時保存用

		////////////////////////////////
		// ＧＵＩ関連

		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Label 通信状況LB;
		private System.IO.Ports.SerialPort 通信ﾎﾟｰﾄ;
		private System.Windows.Forms.Button 中断Btn;

		// このクラスが破棄されるときに、アクセスされるかもしれないインスタンスを先に破棄する。

		protected override void Dispose(bool disposing) {
			// On an explicit dispose, CleanUp runs first, and the finally still lets base disposal
			// run if CleanUp throws.
			if (disposing) {
				try {
					CleanUp();
				}
				finally {
					base.Dispose(true);
				}
			} else {
				base.Dispose(false);
			}
		}

		/// <summary> 
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>

		private void CleanUp() {
			// セマフォのクローズ
			RcvSmp.Close();

			// Dispose Components (コンポーネント（フォーム含む）の破棄)
			if (components != null) {
				components.Dispose();
			}
		}

		/// <summary>
		/// Keeps the port name, speed and target table and builds buffers and sync objects; the
		/// port is opened only in ComForm_Load. If anything throws before created is set, the form
		/// is disposed and the exception propagates.
		/// </summary>
		public ComForm(string p, int s, DataTable dt) {
			bool created = false;
			try {
				this.InitializeComponent();

				TmpPort = p;									// テンポラリに退避
				TmpSpeed = s;									// テンポラリに退避
				DTable = dt;								//  テンポラリに退避
				EndFlg = false;									// 終了フラグ

				Err = 0;										// エラー番号
				iRxN = 0;										// 受信データ格納用バッファーインデックス

				RcvBufQue = new Queue<byte[]>(4);				// 受信データ入力用リングバッファ
				UnUseBufQue = new Queue<byte[]>(4);				// 受信データバッファ格納用リングバッファ

				// データバッファ
				RxBuf = Buf1;									// 受信データ
				RcvBuf = null;
				// DatBuf is written at offset Eop; in S05, Eop is kept below RecSize between
				// blocks.
				DatBuf = new byte[66000];
				// ダブルバッファ用
				UnUseBufQue.Enqueue(Buf2);
				UnUseBufQue.Enqueue(Buf3);

				// コマンドバッファ生成
				CmdBuf = new byte[10];							// 送信制御データ(数値型-１バイト)
				CmdDef = new byte[10];

				CmdDef[0] = 1;									// 受信データ判別用定義データ格納 (SOH)
				CmdDef[1] = 2;									// STX
				CmdDef[2] = 4;									// EOT
				CmdDef[3] = 6;									// ACK
				CmdDef[4] = 21;									// NAK
				CmdDef[5] = 24;									// CAN
				// The seventh start byte; RcvLoop handles it like EOT.
				CmdDef[6] = 176;

				// フィールド情報
				Field = new int[256];

				strb = new System.Text.StringBuilder(256);
				ArEvent = new AutoResetEvent(false);			// 自動リセットイベント
				// Initial count 1, so the first WaitOne on it returns at once.
				RcvSmp = new Semaphore(1, 1);					// セマフォ

				CloseFlg = false;								// ダウンロード終了状態フラグ

				created = true;
			} finally {
				// インスタンス作成時にエラーが発生したら破棄して終了
				if (!created) {
					// Reached only when an exception is leaving the constructor.
					base.Dispose(true);
				}
			}
		}
		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>

		private IContainer components;

		/// <summary>
		/// Builds the status label, progress bar, interrupt button and serial port; ComForm_Load
		/// replaces the port name and speed when a port name was passed in.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();

			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ComForm));

			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.通信状況LB = new System.Windows.Forms.Label();
			this.中断Btn = new System.Windows.Forms.Button();
			this.通信ﾎﾟｰﾄ = new System.IO.Ports.SerialPort(this.components);

			this.SuspendLayout();
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(4, 20);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(157, 19);
			this.progressBar1.TabIndex = 0;
			// 
			// 通信状況LB
			// 
			this.通信状況LB.Location = new System.Drawing.Point(4, 5);
			this.通信状況LB.Name = "通信状況LB";
			this.通信状況LB.Size = new System.Drawing.Size(160, 14);
			this.通信状況LB.TabIndex = 1;
			this.通信状況LB.Text = "受信待ち";
			this.通信状況LB.UseMnemonic = false;
			// 
			// 中断Btn
			// 
			this.中断Btn.Cursor = System.Windows.Forms.Cursors.Hand;
			this.中断Btn.Location = new System.Drawing.Point(165, 6);
			this.中断Btn.Name = "中断Btn";
			this.中断Btn.Size = new System.Drawing.Size(38, 30);
			this.中断Btn.TabIndex = 4;
			this.中断Btn.Text = "中断";
			this.中断Btn.UseVisualStyleBackColor = true;
			this.中断Btn.Click += new System.EventHandler(this.中断Btn_Click);
			// 
			// 通信ﾎﾟｰﾄ
			// 
			this.通信ﾎﾟｰﾄ.BaudRate = 115200;
			this.通信ﾎﾟｰﾄ.PortName = "COM3";
			this.通信ﾎﾟｰﾄ.ErrorReceived += new System.IO.Ports.SerialErrorReceivedEventHandler(this.通信ﾎﾟｰﾄ_ErrorReceived);
			this.通信ﾎﾟｰﾄ.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.通信ﾎﾟｰﾄ_DataReceived);
			// 
			// ComForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(202, 40);
			this.Controls.Add(this.中断Btn);
			this.Controls.Add(this.通信状況LB);
			this.Controls.Add(this.progressBar1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ComForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "  ";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ComForm_FormClosing);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ComForm_FormClosed);
			this.Load += new System.EventHandler(this.ComForm_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/////////////////////
		/// GUI processing

		private void ComForm_Load(object sender, EventArgs e) {

			// 暫定的な前処理（本来はどこかで一回だけ処理する）
			GetYmCRC16T();

			// The thread is created even if the port fails to open, so FormClosing can test
			// tRcvDat.IsAlive; a thread never started reports false. As a foreground thread, it
			// keeps the process alive until RcvLoop returns.
			tRcvDat = new Thread(RcvLoop);					// ダウンロード処理スレッド
			tRcvDat.IsBackground = false;					// フォアグラウンドスレッド
			tRcvDat.Priority = ThreadPriority.Highest;		// 優先度

			// 通信ポートのオープン
			if (!(String.IsNullOrEmpty(TmpPort))) {
				// Name and speed must be set before Open.
				通信ﾎﾟｰﾄ.PortName = TmpPort;
				通信ﾎﾟｰﾄ.BaudRate = TmpSpeed;

				// An Open failure is swallowed here; the IsOpen test below reports it.
				try {
					通信ﾎﾟｰﾄ.Open();						// オープン
				}
				catch (Exception) {
				}
			}

			// Also reached when no port name was passed, because the designer's default port is
			// never opened.
			if (通信ﾎﾟｰﾄ.IsOpen == false) {							// Close状態ならば

				MessageBox.Show("通信ポートをオープンできません。", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

				// Closing from Load runs FormClosing, which sets EndFlg; the unstarted thread is
				// not joined.
				Close();										// フォームを閉じて終了

			} else {												// オープン成功なら

				this.Text = 通信ﾎﾟｰﾄ.PortName + "  "
				+ 通信ﾎﾟｰﾄ.BaudRate.ToString() + "bps";		// 通信ポートと速度表示

				// Data that arrives before RcvLoop first waits is not lost: it is queued, and
				// ArEvent stays signalled.
				tRcvDat.Start();								// スレッド起動
			}
		}

		/// <summary>
		/// CloseFlg is set before Close, so RcvLoop sends CAN on exit and does not post its own
		/// Close.
		/// </summary>
		private void 中断Btn_Click(object sender, EventArgs e) {
			CloseFlg = true;

			this.Close();
		}

		/// <summary>
		/// Reads EndFlg under the semaphore. If the loop has not finished, it requests a stop,
		/// wakes the loop, waits up to 3 seconds, then aborts the thread.
		/// </summary>
		private void ComForm_FormClosing(object sender, FormClosingEventArgs e) {

			//  wait
			RcvSmp.WaitOne();									// 待機
			bool tmp = EndFlg;									//　一時保存
			RcvSmp.Release();									// 開放

			if (tmp == false) {									// 受信処理が終了していなければ

				EndThread();									// 終了フラグをTrue

				ArEvent.Set();									// 自動リセットイベントをシグナル

				// 終了待ち

				if (tRcvDat.IsAlive) {							// 受信処理スレッドがアクティヴならば

					if (!tRcvDat.Join(3000)) {					// ３秒間の終了待ち
						tRcvDat.Abort();						// だめならば強制終了要請
					}
				}
			}

			//  close event
			ArEvent.Close();
		}

		private void ComForm_FormClosed(object sender, FormClosedEventArgs e) {
		}
		///
		///  GUI のイベント処理
		////////////////////////

		//////////////////////
		/// Communication Thread
		private void GetYmCRC16T() {
			// Builds the MSB-first table for polynomial 0x1021: entry i is the register after
			// eight shift steps starting from i << 8. For i = 1, the 0x0100 reaches 0x8000 after
			// seven shifts, and the eighth gives 0x0000 ^ 0x1021 = 0x1021.
			ushort crc;							// 計算用ワーク変数
			ushort index;

			for (index = 0; index < 256; index += 1) {

				crc = (ushort)((index << 8) & 0xFF00);
				for (int bit = 0; bit < 8; bit += 1) {
					if ((crc & 0x8000) == 0x8000) {
						crc = (ushort)((crc << 1) ^ 0x1021);
					} else {
						crc = (ushort)(crc << 1);
					}
				}
				crctable[index] = crc;
			}
		}

		/// <summary>
		/// Computes the CRC of n bytes of p from offset top with start value 0, one table lookup
		/// per byte, and splits the result into CRC16H and CRC16L. The index i is a ushort, so n
		/// must stay below 65536; callers pass 128 or 1024. Example: the single byte 0x01 gives
		/// table[1] = 0x1021, so CRC16H is 0x10 and CRC16L is 0x21.
		/// </summary>
		private void GetYmCRC16(byte[] p, uint top, uint n) {
			ushort crc = 0;							// 計算用ワーク変数
			ushort i = 0;

			// With n = 0, both result bytes are zero.
			if (n > 0) {
				do {
					crc = (ushort)(crctable[p[i + top] ^ (byte)(crc >> 8)] ^ (crc << 8));
					i += 1;

				} while (i < n);
			}

			CRC16L = (byte)crc;
			CRC16H = (byte)(crc >> 8);
		}

		/// <summary>
		/// Sends one byte through CmdBuf. The lock serializes it with DataReceived's reads and with
		/// the final Close. It returns false if Write throws, and callers do not check the result.
		/// </summary>
		private bool SendByte(byte c) {				// 送信関数

			bool flg = true;
			CmdBuf[0] = c;

			lock (通信ﾎﾟｰﾄ) {										// ロックオブジェクト

				try {
					通信ﾎﾟｰﾄ.Write(CmdBuf, 0, 1);						// 送信
				}
				catch (Exception) {
					flg = false;
				}
			}
			return flg;
		}

		// 処理のシーケンスを考慮したデータ抽出

		private void 通信ﾎﾟｰﾄ_DataReceived(object sender, SerialDataReceivedEventArgs e) {
			// Runs on a SerialPort event thread. It reads as many bytes as fit after iRxN and,
			// once the packet for the leading command byte is complete, queues the buffer for
			// RcvLoop.
			int rxn = 0;										// 受信数
			int n;

			lock (通信ﾎﾟｰﾄ) {									// ロックオブジェクト

				n = 通信ﾎﾟｰﾄ.BytesToRead;						// 受信データの有無確認
				// Never reads past the buffer end; leftover bytes stay in the port for the next
				// event.
				if (n > RxBuf.Length - iRxN) {
					n = RxBuf.Length - iRxN;					// バッファの空き容量まで
				}
				if (n > 0) {
					try {
						rxn = 通信ﾎﾟｰﾄ.Read(RxBuf, iRxN, n);		// 受信データ取り込み

						// reset
						if (RxBuf[0] == 0) {
							// The resync scan runs only when the freshly read data begins with
							// 0x00; a nonzero non-command first byte falls to the switch default
							// below. In the scan, rxn counts the bytes from top onward. Example:
							// 00 00 01 gives no match at top 0 (rxn 2) or top 1 (rxn 1), then a
							// match at top 2, and the one byte is moved to index 0.
							if (rxn > 0) {
								iRxN = 0;						// データ格納位置を先頭に

								// 先頭の制御コードを探す（rxn は top 以降の残りのデータ数）
								for (int top = 0; rxn > 0; top += 1) {

									// Only seven entries are searched, so the zero-filled tail of
									// CmdDef cannot make a 0x00 byte count as a packet start.
									if (Array.IndexOf<byte>(CmdDef, RxBuf[top], 0, 7) >= 0) {

										//  forward seek
										if (top > 0) {
											Array.Copy(RxBuf, top, RxBuf, 0, rxn);
										}
										break;
									}

									// reverse seek
									rxn -= 1;
								}
							}
						}
					}
					catch (Exception) {						// ハードエラー
						// After a read failure rxn is 0, so nothing below runs and the bytes
						// already buffered wait for the next event.
						rxn = 0;
					}
				}
			}

			// Needs an accepted start byte and at least one newly read byte.
			if ((RxBuf[0] != 0) && (rxn >= 1)) {					// 受信データが有れば

				// Adds the bytes buffered by earlier events, because one packet can arrive over
				// several events.
				n = rxn + iRxN;										// 総受信数
				iRxN = n;											// 最後に受信したデータの格納位置更新

				// Data packets return until complete: 133 bytes is command, block number,
				// complement, 128 payload bytes and 2 CRC bytes. Control codes are complete after
				// one byte. Any other start byte empties the buffer.
				switch (RxBuf[0]) {									// コマンド

					case 1:											// SOH
						if (n < 133) {								// 3 + 128 + 2
							return;
						}
						break;

					case 2:											// STX
						if (n < 1029) {								// 3 + 1024 + 2
							return;
						}
						break;

					case 5:
						if (n < 261) {								// 3 + 256 + 2
							return;
						}
						break;

					case 4:											// EOT
					case 6:											// ACK
					case 21:										// NAK
					case 24:										// CAN
					case 176:										// 終了通知（EOT と同じ扱い）
						break;

					default:											// 通信エラー

						RxBuf[0] = 0;									// 受信待ち状態
						iRxN = 0;										// （通信エラー状態を継続）
						return;
				}

				// データ引渡し処理
				int freeCount;
				// Only this handler dequeues from UnUseBufQue, so a count above zero still holds
				// at the Dequeue below.
				lock (UnUseBufQue) {								// ロックオブジェクト
					freeCount = UnUseBufQue.Count;
				}

				if (freeCount > 0) {
					lock (RcvBufQue) {								// ロックオブジェクト
						RcvBufQue.Enqueue(RxBuf);
					}
					lock (UnUseBufQue) {							// ロックオブジェクト
						RxBuf = UnUseBufQue.Dequeue();				// 空きバッファに入れ替え
					}
					RxBuf[0] = 0;									// 受信待ち状態
					iRxN = 0;
				} else {
					// With no spare buffer the packet is not queued; the stop request makes
					// RcvLoop exit when ArEvent wakes it.
					EndThread();									// 空きバッファ無し
				}

				ArEvent.Set();
			}
		}

		/// <summary>
		/// Any serial error stops the loop at once and then, on the UI thread, shows a message and
		/// closes the form with CloseFlg set.
		/// </summary>
		private void 通信ﾎﾟｰﾄ_ErrorReceived(object sender, SerialErrorReceivedEventArgs e) {

			EndThread();										// フラグ操作を簡略化するために、ここでスレッドを終了

			ArEvent.Set();										// 自動リセットイベントをシグナル

			// プールスレッドから呼ばれるので、表示とクローズは UI スレッドで
			this.BeginInvoke((MethodInvoker)delegate {
				MessageBox.Show("通信処理エラー", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);

				CloseFlg = true;
				this.Close();
			});
		}

		// SOHによるブロックチェック[128]

		private bool ChkSohBlk() {
			// Accepts a packet only if it starts with SOH, carries the expected Blk, has the ones'
			// complement of that number in byte 2 (block 1 gives 01 01 FE), and its CRC over bytes
			// 3 to 130 matches bytes 131 (high) and 132 (low).
			byte[] wkRcv;							// 処理簡略化のため定義

			wkRcv = RcvBuf;							// 処理簡略化のため

			if (wkRcv[0] != 1) {					// SOHではない	
				return false;
			}

			byte wkBlk;								// ワーク

			wkBlk = wkRcv[1];

			if (wkBlk != Blk) {						// ブロック番号確認
				return false;
			}

			if (wkBlk != (byte)(~wkRcv[2])) {		// ブロック番号の確認
				return false;
			}

			GetYmCRC16(wkRcv, 3, 128);				// ＣＲＣ計算

			if (wkRcv[131] == CRC16H && wkRcv[132] == CRC16L) { return true; }

			return false;
		}

		// STXによるブロックチェック[１K]

		private bool ChkStxBlk() {
			// Same checks as ChkSohBlk for a 1024-byte STX packet, with the CRC over bytes 3 to
			// 1026 and stored in bytes 1027 and 1028.
			byte[] wkRcv;							// 処理簡略化のため定義

			wkRcv = RcvBuf;							// 処理簡略化のため

			if (wkRcv[0] != 2) {					// STXではない	
				return false;
			}

			byte wkBlk;

			wkBlk = wkRcv[1];						// ブロック番号確認

			if (wkBlk != Blk) {						// ブロック番号の確認
				return false;
			}

			if (wkBlk != (byte)(~wkRcv[2])) {		// ブロック番号の確認
				return false;
			}

			GetYmCRC16(wkRcv, 3, 1024);				// ＣＲＣ計算

			if (wkRcv[1027] == CRC16H && wkRcv[1028] == CRC16L) { return true; }

			return false;
		}

		// フィールド情報

		// Subroutine
		private int ChkFdHeader() {
			// Parses block 0 of the .FLD file: a NUL-ended name within 13 bytes from index 3, then
			// a NUL-ended decimal size within 10 bytes. It returns 2 for an empty name and 1 for a
			// ".FLD" name (case-sensitive) with a size from 31 to 127; anything else returns 0.
			// Example: "DATA.FLD\0" "45\0" gives a NUL at 11, a size from 12 to 13 and a NUL at
			// 14, so FileSize is 45 and the result is 1.
			int count;									// ワーク
			int count1;									// ファイルサイズ位置
			int count2;									// ファイルサイズ終端位置
			string fn;									// ファイル名分割用
			string wkSize;								// ファイルサイズ文字列

			byte[] wkRcv;								// データ処理簡略化のために定義

			wkRcv = RcvBuf;								// 転送先（入力側）

			if (wkRcv[3] == 0) {						// ファイル名の長さが０なら（受信ファイル無し）

				return 2;								// ファイル名の長さが０
			}

			FileSize = 0;								// ファイルサイズ初期化

			// 受信ファイル名取り込み

			count = Array.IndexOf<byte>(wkRcv, 0, 3, 13);			// ファイル名の終端位置確認
			// -1 means no NUL within 13 bytes; the empty-name case already returned above.
			if (count <= 3) {
				return 0;
			}

			// 受信ファイル名分解
			fn = System.Text.Encoding.UTF8.GetString(RcvBuf, 3, count - 3);
			RcvFName = fn;
			if (!(System.IO.Path.GetExtension(fn).Equals(".FLD"))) {
				// 拡張子名が'.FLD'以外なら（フィールド情報以外）
				return 0;								// フィールド情報以外の拡張子名
			}

			// 受信ファイルサイズ取り込み

			count1 = count + 1;
			count2 = Array.IndexOf<byte>(RcvBuf, 0, count1, 10);
			// Also rejects -1, meaning no NUL within 10 bytes after the name.
			if (count2 <= count) {
				return 0;
			}

			wkSize = System.Text.Encoding.UTF8.GetString(RcvBuf, count1, count2 - count1);
			try {
				// Non-numeric text throws here and is rejected below.
				FileSize = Convert.ToInt32(wkSize);
			}

			catch (Exception) {											// ハードエラー
				FileSize = 0;
				return 0;
			}
			if (FileSize <= 30 || FileSize >= 128) {
				return 0;
			}

			return 1;
		}

		// FLDファイル分解処理
		private int GetFldInfo() {

			// Reads the .FLD text as "key\tvalue\r\n" lines: file, size, records (or record) and
			// fields (or field), where fields holds space-separated widths. It returns 0 after
			// adding one column per field, or 11 to 17 for the step that failed. Example: size
			// 300, records 10 and fields "4 20 4" give RecLen 28 and RecSize 30, which is
			// accepted, leaving 2 bytes for a line end.
			int wkcheck;									// ワーク
			int wkC1;										// ワーク
			string[] wkFld;									// ワーク
			string fieldLine;								// フィールド桁数の行

			// DatBuf[] → String
			string wkstr = System.Text.Encoding.UTF8.GetString(DatBuf, 0, FileSize);

			// file名 取り込み
			wkcheck = wkstr.IndexOf("file\t");
			if (wkcheck >= 0) {
				wkcheck = wkcheck + 5;
				wkC1 = wkstr.IndexOf("\r\n", wkcheck);
				if (wkcheck >= 0 && wkC1 >= 0) {
					ChkRcvFName = wkstr.Substring(wkcheck, wkC1 - wkcheck);

					// ファイルサイズ 取り込み
					wkcheck = wkstr.IndexOf("size\t");
					if (wkcheck >= 0) {
						wkcheck = wkcheck + 5;
						wkC1 = wkstr.IndexOf("\r\n", wkcheck);
						if (wkcheck >= 0 && wkC1 >= 0) {
							// ファイルサイズ（数値でなければエラー）
							if (!int.TryParse(wkstr.Substring(wkcheck, wkC1 - wkcheck), out ChkFileSize)) {
								return 12;
							}
							if (ChkFileSize < 1) {
								return 12;
							}

							// レコード数 取り込み
							wkcheck = wkstr.IndexOf("records\t");
							if (wkcheck < 0) {
								wkcheck = wkstr.IndexOf("record\t") + 7;		// 旧キーワード対応
							} else {
								wkcheck = wkcheck + 8;
							}
							if (wkcheck >= 7) {							// キーワード有り（無ければ -1 + 7）
								wkC1 = wkstr.IndexOf("\r\n", wkcheck);
								if (wkC1 >= 0) {
									// レコード数（数値でなければエラー）
									if (!int.TryParse(wkstr.Substring(wkcheck, wkC1 - wkcheck), out Records)) {
										return 13;
									}
									if (Records < 1) {
										return 13;
									}

									// フィールド数 取り込み
									wkcheck = wkstr.IndexOf("fields\t");
									if (wkcheck < 0) {
										wkcheck = wkstr.IndexOf("field\t") + 6;		// 旧キーワード対応
									} else {
										wkcheck = wkcheck + 7;
									}
									if (wkcheck >= 6) {					// キーワード有り（無ければ -1 + 6）
										wkC1 = wkstr.IndexOf("\r\n", wkcheck);
										if (wkC1 >= 0) {
											// 個別桁数 取り込み
											fieldLine = wkstr.Substring(wkcheck, wkC1 - wkcheck);
											wkFld = fieldLine.Split(new char[] { ' ' });

											// フィールド数
											FldCount = wkFld.Length;
											// Field holds at most 256 widths.
											if (FldCount > Field.Length) {
												return 14;
											}

											// データ整合性チェック (合計桁数)

											RecLen = 0;						// １レコードの累計桁数
											for (int i = 0; i <= FldCount - 1; i += 1) {
												if (!int.TryParse(wkFld[i], out Field[i])) {
													return 15;				// 桁数が数値でない（空白の重なりを含む）
												}
												RecLen = Field[i] + RecLen;		// 累計桁数
											}

											// データ整合性チェック（レコード）
											if (ChkFileSize % Records != 0) {
												return 16;
											}
											RecSize = ChkFileSize / Records;

											// データ長チェック（次のレコードとの境目はＸＸ０Ｄ０ＡＯＯ）
											if (RecSize >= RecLen && RecSize <= RecLen + 2) {

												// 各フィールド名を列としてテーブルに追加
												for (int i = 0; i <= FldCount - 1; i += 1) {

													// strb is reused for every column name, so it is
													// emptied first.
													if (strb.Length > 0) {
														strb.Remove(0, strb.Length);		//　一時保存領域消去
													}

													strb.Append("F");
													strb.Append(i + 1);						// フィールド番号
													strb.Append(" ( ");
													strb.Append(Field[i]);					// フィールド
													strb.Append("桁 )");

													DTable.Columns.Add(strb.ToString());	// 列（フィールド）を作成
												}

												return 0;
											} else {						// 行（レコード）サイズが違う
												return 17;
											}
										}
									}
									return 14;							// フィールド文字列取り込みエラー
								}
							}
							return 13;									// レコード数取り込みエラー
						}
					}
					return 12;											// ファイルサイズ取り込みエラー
				}
			}

			return 11;												// file文字列未検出
		}

		// DAファイルチェック（ブロック０）
		private int ChkDaHeader() {
			// Checks block 0 of the data file: the name must equal the .FLD "file" value, the
			// extension must not be one of four listed, and the size must equal ChkFileSize. It
			// returns 2 for an empty name, 1 on a match and 0 otherwise.
			int count;										// 文字列内ポインタ
			int count1;										// ファイルサイズ位置
			int count2;										// ファイルサイズ終端位置

			string fn;										// ファイル名分解用
			string wkSize;									// ファイルサイズ文字列
			string wkExt;									// 拡張子
			byte[] wkRcv;									// データ処理簡略化のために定義

			string[] softExts = { ".PD3", ".PD4", ".FN3", ".FN4" };

			wkRcv = RcvBuf;									// 転送先（入力側）

			if (wkRcv[3] == 0) {							// ファイル名の長さが０なら（受信ファイル無し）

				return 2;									// ファイル名の長さが０
			}

			Blk = 0;										// ブロック番号初期化
			FileSize = 0;									// ファイルサイズ初期化

			// 受信ファイル名取り込み

			count = Array.IndexOf<byte>(wkRcv, 0, 3, 13);			// ファイル名の終端位置確認

			if (count <= 3) {								// ファイル名は取り込めず
				return 0;
			}

			// 受信ファイル名分解
			fn = System.Text.Encoding.UTF8.GetString(RcvBuf, 3, count - 3);
			RcvFName = fn;

			if (!(fn.Equals(ChkRcvFName))) {
				return 0;									// 受信レコードファイル名一致せず
			}

			// 拡張子
			wkExt = System.IO.Path.GetExtension(RcvFName);

			// For these extensions it sets Err to 4 and returns 0, so RcvLoop treats the block as
			// bad.
			if (wkExt.Equals(softExts[0]) || wkExt.Equals(softExts[1]) || wkExt.Equals(softExts[2]) || wkExt.Equals(softExts[3])) {

				// 拡張子名が'.PD3/.PD4/.FN3/.FN4'
				Err = 4;									// ソフト名
				return 0;
			}

			// 受信ファイルサイズ取り込み

			count1 = count + 1;
			count2 = Array.IndexOf<byte>(RcvBuf, 0, count1, 10);
			if (count2 <= count) {
				return 0;
			}
			wkSize = System.Text.Encoding.UTF8.GetString(RcvBuf, count1, count2 - count1);
			try {
				FileSize = Convert.ToInt32(wkSize);
			} catch (Exception) {									// ハードエラー
				FileSize = 0;
				return 0;
			}

			if (FileSize == ChkFileSize) {					// FLDを参照して取り込んだデータと一致
				return 1;
			}

			return 0;												// FLDを参照して取り込んだデータと不一致
		}

		// テーブルへのデータ書き込み
		private void SaveToTable() {
			// Appends DatLength payload bytes at Eop. Then, while DatBuf holds a whole record, it
			// adds one row with each field decoded as Shift-JIS at its offset and moves the
			// remainder to the front. Bytes between RecLen and RecSize are never decoded. Example:
			// with RecSize 30, a 128-byte block from Eop 0 adds 4 rows and leaves Eop at 8.
			int cc;											// [for]作動インデックス
			int pos;										// [for]作動インデックス
			DataRow row;

			Array.Copy(RcvBuf, 3, DatBuf, Eop, DatLength);		// DatBuf[] ← RcvBuf[]
			Eop = Eop + DatLength;								// データ蓄積位置更新
			RcvLength = RcvLength + DatLength;					// 受信データ数累積

			// レコード到達確認

			if (Eop >= RecSize) {						// Eop >= RecSize

				// 1行取り込み
				do {
					pos = 0;
					row = DTable.NewRow();						// テーブルに格納する1行を生成

					// 1列取り込み
					for (cc = 0; cc <= FldCount - 1; cc += 1) {

						// Field cc starts at the sum of the widths before it.
						row[cc] = System.Text.Encoding.GetEncoding("shift-jis").GetString(DatBuf, pos, Field[cc]);

						pos = Field[cc] + pos;						// 文字の取り込み位置
					}

					DTable.Rows.Add(row);						// （1行分の）データ行をテーブルに登録

					// Moves the unconsumed tail to index 0 so the next record always starts there.
					Array.Copy(DatBuf, RecSize, DatBuf, 0, Eop - RecSize);	// 入力バッファの余剰データを先頭に戻す
					Eop = Eop - RecSize;						// 余剰データ数

				} while (Eop >= RecSize);						// 余剰データでレコードが構成できれば繰り返し
			}
		}

		// 受信完，想定外エラー

		private void EndThread() {							// 受信処理を完了するための処理

			// Called from the UI thread, serial event threads and RcvLoop; the semaphore makes
			// each write of EndFlg exclusive.
			RcvSmp.WaitOne();								// フラグ操作前の待機
			EndFlg = true;									// 受信処理終了指示フラグON
			RcvSmp.Release();								// フラグ操作完了報告

		}


		// データ受信と処理

		private void RcvLoop() {
			// Handles at most one packet per wake. Its states run S01 (.FLD block 0), S02 (.FLD
			// data), S03 (EOT), S04 (data-file block 0), S05 (records), S06 (EOT) and S07 (empty
			// block 0 ending the batch).
			int count = 0;									// リトライカウンタ
			bool exitflg = false;							// ループ終了フラグ
			byte[] TmpRcvBuf;								// 受信データ処理用ワーク
			bool wflg;										// フラグワーク
			YmStat state;									// 状態変数

			// 1 second while waiting for a header, 30 seconds during file data. The value set on
			// entering S02 or S05 stays in force through S03 or S06.
			int iWaitTimeOut = 1000;						// ＷＡＩＴ，ＴＩＭＥ－ＯＵＴ時間

			state = YmStat.S01;								// S01 から開始

			// 受信ファイル情報初期化
			FileSize = 0;									// 受信ファイルサイズ
			Blk = 0;										// ブロック番号

			RcvSmp.WaitOne();								// フラグ操作前の待機
			EndFlg = false;									// 受信処理終了指示フラグOFF
			RcvSmp.Release();								// フラグ操作完了報告

			exitflg = false;

			// 進捗表示を初期化（画面の更新は UI スレッドで）
			this.BeginInvoke((MethodInvoker)delegate {
				progressBar1.Value = 0;						// 表示パラメータの初期化
				通信状況LB.Text = "受信待ち";
			});

			while (true) {									// 無限ループ

				// False means the timeout ran out; that case is handled in the else branch below.
				if (ArEvent.WaitOne(iWaitTimeOut, false)) {	// 自動リセットイベントを待つ(タイムアウト発生は、false)

					// A stop request is checked before dequeuing, so a packet still queued is left
					// unprocessed.
					RcvSmp.WaitOne();						// flag read
					exitflg = EndFlg;
					RcvSmp.Release();

					if (exitflg) {							// 受信処理終了指示有りならば
						break;								// ループを抜ける
					}


					// イベント発生ならば　→　取り込んだ受信データを取り出す
					lock (RcvBufQue) {						// ロックオブジェクト
						if (RcvBufQue.Count > 0) {
							RcvBuf = RcvBufQue.Dequeue();
						} else {
							RcvBuf = null;
						}
					}

					TmpRcvBuf = RcvBuf;						// 処理簡略化のため
					// A signal without a queued packet is ignored.
					if (TmpRcvBuf == null) {
						continue;
					}

					switch (state) {							// 受信ステータスによる場合分け

						#region S01
						case YmStat.S01:							// ファイル名及びサイズ情報受信

							// Headers are always block 0.
							Blk = 0;
							wflg = false;

							// Any other start byte leaves wflg false and counts as a failed
							// attempt.
							switch (TmpRcvBuf[0]) {						// コマンド

								// SOHデータ?

								case 1:
									wflg = ChkSohBlk();
									DatLength = 128;
									break;

								// STXデータ?

								case 2:
									wflg = ChkStxBlk();
									DatLength = 1024;
									break;
							}

							// 受信データの処理

							if (wflg) {
								switch (ChkFdHeader())										// ファイル名（拡張子含む）及びファイルサイズ情報処理
								{
									case 0:												// ファイル名（拡張子含む）及びサイズ不正なら
										wflg = false;
										break;

									case 1:												// ファイル名（拡張子含む）及びサイズ正常なら
										// 進捗パラメータ
										this.BeginInvoke((MethodInvoker)delegate {
											progressBar1.Value = 0;						// 表示パラメータの初期化
											通信状況LB.Text = "受信ﾌｧｲﾙ" + RcvFName;		// ダウンロードファイル名表示
											progressBar1.Maximum = FileSize;				// ファイルサイズ取り込み
										});

										// 受信データ数初期化
										Blk = 1;											// ブロック1から始める
										RcvLength = 0;										// 受信データ数初期化
										Eop = 0;											// 受信データ位置初期化

										// ACK accepts the header, and 'C' asks for the data blocks
										// with CRC checking.
										SendByte(6);										// ACK

										SendByte(67);										// 'C' 後続のブロック送信要求を出す

										// ダウンロード本体
										iWaitTimeOut = 30000;								// タイムアウト３０秒
										count = 0;											// 処理回数初期化
										state = YmStat.S02;									// データ受信に変更
										break;

									// An empty header is acknowledged and the loop keeps waiting
									// in S01; wflg stays true, so it is not counted as an error.
									case 2:													// 受信ファイル無し
										SendByte(6);										// ACK

										this.BeginInvoke((MethodInvoker)delegate { 通信状況LB.Text = "受信待ち"; });	// 表示
										break;
								}
							}

							// 受信エラー
							if (!wflg) {
								// More than 120 bad packets in a row cancel with Err 1; otherwise
								// it waits 100 ms, then sends NAK and 'C'.
								count = count + 1;

								if (count > 120) {
									SendByte(24);									// CAN 中断要請
									Err = 1;										// エラー通報
									EndThread();									// 終了指令
									exitflg = true;									// 終了フラグON
								} else {
									Thread.Sleep(100);
									SendByte(21);									// NAK
									SendByte(67);									// 'C' 送信要求
								}
							}
							break;
						#endregion

						#region S02
						case YmStat.S02:							// フィールド情報データ受信

							// .FLD data blocks must carry Blk, which starts at 1.
							wflg = false;

							switch (TmpRcvBuf[0]) {					// コマンド

								// SOHデータ?

								case 1:
									wflg = ChkSohBlk();
									DatLength = 128;
									break;

								// STXデータ?

								case 2:
									wflg = ChkStxBlk();
									DatLength = 1024;
									break;
							}

							// 受信エラーなら

							if (!wflg) {
								// Data blocks allow only 10 bad packets in a row before cancelling
								// with Err 3.
								count = count + 1;

								if (count > 10) {
									SendByte(24);									// CAN 中断要請
									Err = 1;										// エラー通報
									EndThread();									// 終了指令
									exitflg = true;									// 終了フラグON
								} else {
									Thread.Sleep(100);
									SendByte(21);									// NAK 再送要求
								}
								break;
							}

							Blk = (byte)(Blk + 1);

							// ブロック連続転送の前処理 以下はＯＫの場合

							SendByte(6);											// ACK

							count = 0;

							// データ抽出

							if (RcvLength + DatLength >= FileSize)				// データ総量を（超えならば）受信終了
							{
								// Only FileSize - RcvLength bytes of the last block are real data.
								// A 45-byte .FLD in one SOH block gives DatLength 45.
								DatLength = FileSize - RcvLength;				// 終端ブロックの有効データ

								Array.Copy(RcvBuf, 3, DatBuf, Eop, DatLength);

								state = YmStat.S03;
							} else {
								Array.Copy(RcvBuf, 3, DatBuf, Eop, DatLength);			// DatBuf[] ← RcvBuf[]
								Eop = Eop + DatLength;						// 次のバッファ格納位置
								RcvLength = RcvLength + DatLength;				// 受信データ数更新
							}
							break;
						#endregion

						#region S03
						case YmStat.S03:							// [フィールド情報] → [DA ブロック0データ]　待ち

							// Waits for the end-of-file code after the .FLD data. On a good parse
							// it moves to S04; on a bad one it cancels with GetFldInfo's code in
							// Err.
							switch (TmpRcvBuf[0]) {					// コマンド

								// 正規データ終了通知?
								case 4:
								case 176:

									// FLD情報取り配列に格納
									Err = GetFldInfo();
									if (Err == 0) {
										SendByte(6);						// ACK

										Thread.Sleep(100);
										SendByte(67);						// 'C' 後続の送信要求を送る

										iWaitTimeOut = 1000;
										count = 0;
										this.BeginInvoke((MethodInvoker)delegate { progressBar1.Value = 0; });	// 表示パラメータの初期化
										state = YmStat.S04;

										break;
									}
									// Errキャンセル状態
									SendByte(24);							// CAN 中断要請
									EndThread();
									exitflg = true;

									break;

								default:
									// Anything else gets up to 10 NAKs, then cancels with Err 3.
									count = count + 1;

									if (count > 10) {
										SendByte(24);						// CAN 中断要請
										Err = 3;							// エラー通報
										EndThread();						// 終了指令
										exitflg = true;						// 終了フラグON
									} else {
										Thread.Sleep(100);
										SendByte(21);						// NAK
									}
									break;
							}
							break;
						#endregion

						#region S04
						case YmStat.S04:							// ０ブロック受信

							// Same header handling as S01, but checked with ChkDaHeader; a timeout
							// here does nothing, so the loop keeps waiting.
							Blk = 0;
							wflg = false;

							switch (TmpRcvBuf[0]) {					// コマンド

								// SOHデータ?

								case 1:
									wflg = ChkSohBlk();
									DatLength = 128;
									break;

								// STXデータ?

								case 2:
									wflg = ChkStxBlk();
									DatLength = 1024;
									break;
							}

							// データ処理

							if (wflg) {
								switch (ChkDaHeader())										// ファイル名（拡張子含む）及びファイルサイズ情報処理
								{
									case 0:														// ファイル名（拡張子含む）及びサイズ不正なら
										wflg = false;
										break;

									case 1:														// ファイル名（拡張子含む）及びサイズ正常なら
										// 進捗パラメータ
										this.BeginInvoke((MethodInvoker)delegate {
											progressBar1.Value = 0;								// 表示パラメータの初期化
											通信状況LB.Text = "受信ﾌｧｲﾙ" + RcvFName;				// ダウンロードファイル名表示
											progressBar1.Maximum = FileSize;						// ファイルサイズ取り込み
										});

										// 受信データ数初期化
										Blk = 1;													// ブロック1から始める
										RcvLength = 0;												// 受信データ数初期化
										Eop = 0;													// 受信データ位置初期化

										SendByte(6);												// ACK

										SendByte(67);												// 'C' 後続のブロック送信要求を出す

										// ダウンロード本体
										iWaitTimeOut = 30 * 1000;								// タイムアウト３０秒
										count = 0;												// 処理回数初期化
										state = YmStat.S05;										// レコードデータ受信に変更
										break;

									case 2:															// 受信ファイル無し
										SendByte(6);												// ACK

										this.BeginInvoke((MethodInvoker)delegate { 通信状況LB.Text = "受信待ち"; });	//　表示
										break;
								}
							}

							// 受信エラー
							if (!wflg) {
								count = count + 1;

								if (count > 120) {
									SendByte(24);									// CAN 中断要請
									Err = 1;										// エラー通報
									EndThread();									// 終了指令
									exitflg = true;									// 終了フラグON
								} else {
									Thread.Sleep(100);
									SendByte(21);									// NAK
									SendByte(67);									// 'C' 送信要求
								}
							}
							break;
						#endregion

						#region S05
						case YmStat.S05:							// レコードデータ列 → DatBuf[]

							// Each valid block goes through SaveToTable; the block that reaches
							// FileSize is trimmed and moves the state to S06.
							wflg = false;

							switch (TmpRcvBuf[0]) {					// コマンド

								// SOHデータ?

								case 1:
									wflg = ChkSohBlk();
									DatLength = 128;
									break;

								// STXデータ?

								case 2:
									wflg = ChkStxBlk();
									DatLength = 1024;
									break;
							}

							// データ処理（ポインタ、ブロック更新、テーブルへの記帳）

							// 受信エラーでなければ

							if (wflg) {

								if (RcvLength + DatLength >= FileSize)			// データ総量を（超えならば）受信終了
								{
									// Example: FileSize 300 after two SOH blocks (RcvLength 256)
									// gives 44 bytes from the third block.
									DatLength = FileSize - RcvLength;			// 終端ブロックの有効データ

									SaveToTable();							// テーブルにデータ保存
									this.BeginInvoke((MethodInvoker)delegate { progressBar1.Value = FileSize; });	// 表示パラメータの更新（最終）
									state = YmStat.S06;							// 終了待ち
								} else {
									SaveToTable();							// テーブルにデータ保存
									this.BeginInvoke((MethodInvoker)delegate { progressBar1.Value = RcvLength; });	// 表示パラメータの更新（途中状況）
								}


								// The byte cast wraps the block number from 255 to 0.
								Blk = (byte)(Blk + 1);


								// ブロック連続転送の前処理 以下はＯＫの場合

								SendByte(6);								// ACK ブロック受信完了通知

								count = 0;


							} else {										// 受信エラー
								count = count + 1;

								if (count > 10) {
									SendByte(24);							// CAN 中断要請
									Err = 3;								// エラー通報
									EndThread();							// 終了指令
									exitflg = true;							// 終了フラグON
								} else {
									Thread.Sleep(100);
									SendByte(21);							// NAK 再送要求
								}
							}
							break;
						#endregion

						#region S06
						case YmStat.S06:							// ファイル終端通知受信待ち

							// Waits for the end-of-file code after the record data.
							switch (TmpRcvBuf[0]) {					// コマンド

								// 正規データ終了通知?

								case 4:
								case 176:

									SendByte(6);						// ACK 終端受信通知

									SendByte(67);						// 'C' 後続の送信要求

									iWaitTimeOut = 1000;
									count = 0;
									state = YmStat.S07;				// 通信終了待ち

									break;

								default:
									count = count + 1;

									if (count > 10) {
										SendByte(24);					// CAN 中断要請
										Err = 3;						// エラー通報
										EndThread();					// 終了指令
										exitflg = true;					// 終了フラグON
									} else {
										Thread.Sleep(100);
										SendByte(21);					// NAK
										SendByte(67);					// 'C' 送信要求
									}
									break;
							}
							break;
						#endregion

						#region S07
						case YmStat.S07:							// 通信終了待ち

							// The batch ends with an SOH block numbered 0 (complement 0xFF) and an
							// empty name. 128 zero bytes have CRC 0, which is why bytes 131 and
							// 132 must be zero.
							if ((TmpRcvBuf[0] == 1) && (TmpRcvBuf[1] == 0x00) && (TmpRcvBuf[2] == 0xFF)) {
								// 正常終了
								if (TmpRcvBuf[3] == 0x00 && TmpRcvBuf[131] == 0x00 && TmpRcvBuf[132] == 0x00) {
									// ブロック0

									SendByte(6);								// ACK 終端受信通知

									this.BeginInvoke((MethodInvoker)delegate { 通信状況LB.Text = "受信完了"; });	// 終了表示

									EndThread();

									exitflg = true;

								} else {									// 終端ブロックなし
									// A block 0 that names another file is refused with CAN.
									SendByte(24);							// CAN 中断要請
									Err = 1;								// エラー通報
									EndThread();
									exitflg = true;
								}
							} else {
								// Anything other than a block 0 gets up to 10 NAK and 'C' retries,
								// then cancels with Err 1.
								count = count + 1;							// 通信終了待ち

								if (count > 10) {
									SendByte(24);							// CAN 中断要請
									Err = 1;								// エラー通報
									EndThread();
									exitflg = true;
								} else {
									Thread.Sleep(100);
									SendByte(21);							// NAK

									SendByte(67);							// 'C' 後続の送信要求を送る
								}

							}
							break;
						#endregion
					}

					// 受信データ格納バッファをダブルバッファに入れ替える
					RcvBuf[0] = 0;

					// Every dequeued buffer, whatever the state did, returns to the spare pool
					// with byte 0 cleared, so DataReceived treats it as empty.
					lock (UnUseBufQue) {							// ロックオブジェクト
						UnUseBufQue.Enqueue(RcvBuf);
					}

					// 待ち時間切れ

				} else {

					// S01 re-requests the header on each timeout. S02, S03, S05 and S06 cancel
					// with Err 2. S04 and S07 keep waiting.
					switch (state) {

						case YmStat.S01:							// ファイル名及びサイズ情報受信
							SendByte(67);							// 'C' ファイル情報要求
							break;

						case YmStat.S02:							// フィールド情報データ受信
						case YmStat.S03:							// DA ブロック0待ち
						case YmStat.S05:							// レコードデータ受信
						case YmStat.S06:							// ファイル終端通知受信待ち

							SendByte(24);						// CAN 中断要請
							Err = 2;								// エラー通報
							EndThread();							// フラグ操作を簡略化するために、ここでスレッドを終了

							exitflg = true;							// 終了フラグON
							break;
					}
				}

				// データ消化状態にリセット（未処理の受信データが残っていればシグナルのまま）
				lock (RcvBufQue) {								// ロックオブジェクト
					// Resets only when nothing is queued, so a packet that arrived during
					// processing still wakes the next wait.
					if (RcvBufQue.Count == 0) {
						ArEvent.Reset();
					}
				}

				// 終了フラグがON
				if (exitflg) {
					break;
				}
			}

			// On error the table loses its rows and columns, so the caller gets an empty table.
			// The message is shown with Invoke, which blocks this thread until the dialog closes.
			if (Err > 0) {												// エラー発生

				string str;
				DTable.Clear();											// 残っているインスタンスを消去
				DTable.Columns.Clear();									// 列数を０にする

				switch (Err) {

					case 1:
						str = "通信エラー！！";
						break;

					case 2:
						str = "タイムアウト！！";
						break;

					case 3:
						str = "リトライ！！";
						break;

					case 4:
						str = "データ保存エラー！！";
						break;

					case 10:
					case 11:
					case 12:
					case 13:
					case 14:
					case 15:
					case 16:
					case 17:
						str = "フィールド情報エラー！！";
						break;

					default:
						str = "想定外エラー！！";
						break;
				}

				// 第１引数...「表示するメッセージ」 
				// 第２引数...「表示するタイトル」 
				// （UI スレッドで表示し、閉じられるまで待つ）
				this.Invoke((MethodInvoker)delegate { MessageBox.Show(str, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); });

			} else if (CloseFlg) {										// キャンセルによる終了

				// A user cancel without error still tells the device to stop.
				SendByte(24);											// CAN

			}

			// Sets EndFlg so a later FormClosing skips the join.
			EndThread();												// 終了報告

			// Locked so Close cannot overlap a SendByte or a DataReceived read.
			lock (通信ﾎﾟｰﾄ) {											// ロックオブジェクト

				if (通信ﾎﾟｰﾄ.IsOpen) {											// オープン中なら
					通信ﾎﾟｰﾄ.Close();													//  Close
				}
			}

			if (CloseFlg == false) {							// キャンセルボタン以外の処理によるExit

				CloseFlg = true;

				// This runs on the worker thread, so the form is closed by posting to the UI
				// thread.
				this.BeginInvoke(new MethodInvoker(this.Close));	// UI スレッドで閉じる
			}
		}
		///
		/// communication thread 
		///////////////////////////////
	}
}
