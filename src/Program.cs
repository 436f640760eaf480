using System;
using System.Data;
using System.Windows.Forms;

namespace BhtYmRcv {
	// 起動処理
	static class Program {
		// 使い方: BhtYmRcv.exe ポート名 [通信速度]
		[STAThread]
		static void Main(string[] args) {
			string port = args.Length > 0 ? args[0] : "";						// ポート名（無ければ空）
			int speed = args.Length > 1 ? Convert.ToInt32(args[1]) : 115200;	// 通信速度
			DataTable table = new DataTable();									// 受信データを入れるテーブル

			Application.Run(new ComForm(port, speed, table));

			// 列名とレコードをタブ区切りで出力
			string[] cols = new string[table.Columns.Count];
			for (int i = 0; i < cols.Length; i += 1) {
				cols[i] = table.Columns[i].ColumnName;
			}
			Console.WriteLine(String.Join("\t", cols));
			foreach (DataRow row in table.Rows) {
				Console.WriteLine(String.Join("\t", row.ItemArray));
			}
		}
	}
}
