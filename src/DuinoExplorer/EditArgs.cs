/*
 * Works out which edit commands a selection allows: copy and delete need at least one selected
 * item, and rename needs exactly one.
 */
namespace DuinoClient {
	public class EditArgs {
		private int cnt;

		public bool FilesAvailable { get ; private set; }

		public bool Copy { get { return cnt > 0; } }

		public bool Delete { get { return cnt > 0; } }

		public bool Rename { get { return cnt == 1; } }

		public EditArgs(int selectionCnt, bool filesAvailable) {
			this.cnt = selectionCnt;
			this.FilesAvailable = filesAvailable;
		}
	}
}
