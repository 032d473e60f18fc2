/*
 * Declares, as abstract members, what a data server over one open table must provide: position
 * flags (Bof, Eof, Deleted), record counts and the record number, field access by number, name or
 * symbol with values carried as X# __Usual, navigation, appending and deleting, and record
 * locking. Implementations supply every behaviour, and this class holds no state.
 */
using XSharp;

namespace Classmate
{
	public abstract class IDataServer
	{
		public abstract bool Bof { get; }
		public abstract bool Deleted { get; }
		public abstract bool Eof { get; }
		public abstract uint FCount { get; }
		public abstract int LastRec { get; }
		public abstract int RecNo { get; }
		public abstract int RowCount { get; }
		public abstract bool Append(bool lReleaseLocks);
		public abstract bool Close();
		public abstract bool Delete();
		public abstract __Usual FieldGet(uint nField);
		public abstract __Usual FieldGetSym(__Symbol symField);
		public abstract string FieldName(uint nField);
		public abstract uint FieldPos(string cFieldName);
		public abstract bool FieldPut(uint nField, __Usual xValue);
		public abstract int FieldTypeUsual(uint nField);
		public abstract int FieldWidth(uint nField);
		public abstract bool GoBottom();
		public abstract bool GoTop();
		public abstract bool RLock(__Usual nRecNo);
		public abstract bool Skip(int nRecords);
		public abstract bool Unlock(__Usual nRecNo);
	}
}
