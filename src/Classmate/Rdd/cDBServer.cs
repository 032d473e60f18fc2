/*
 * Wraps one RDD work area behind the IDataServer members, keeping its number in nArea. Most
 * members run a single runtime call inside that area, through __AreaEval or a
 * __pushWorkarea/__popWorkarea pair. Open fills nArea and Close clears it back to 0, which Used
 * and Close treat as nothing open. Info, FieldInfo, OrdInfo and RecordInfo report a failed lookup
 * through ThrowError. FieldName, FieldWidth, FieldTypeUsual, Delete and OrdScope build on them.
 * Delete and Recall hold a record lock around the change.
 */
using System;
using XSharp;
using Rt = XSharp.RT.Functions;

namespace Classmate
{
	public class cDBServer : IDataServer
	{
		/// <summary>
		/// Ordinals passed to FieldInfo, Info and OrdInfo. The DBS_ values select a field's name,
		/// type, length or decimals.
		/// </summary>
		private const uint DBS_NAME = 1;
		private const uint DBS_TYPE = 2;
		private const uint DBS_LEN = 3;
		private const uint DBS_DEC = 4;
		private const uint DBI_SUPPRESSDELETE = 20;
		private const uint DBOI_SCOPETOP = 39;
		private const uint DBOI_SCOPEBOTTOM = 40;
		/// <summary>
		/// Codes that FieldTypeUsual returns for numeric fields.
		/// </summary>
		private const int USUAL_LONG = 1;
		private const int USUAL_FLOAT = 3;

		/// <summary>
		/// Work area number of the open table. It is 0 when nothing is open, set by a successful
		/// Open, and reset by Close.
		/// </summary>
		protected int nArea;

		//
		//	Property Declarations
		//

		public virtual string Alias => Rt.VoDbAlias((uint)nArea);

		public virtual int Area => nArea;

		public override bool Bof => Rt.__AreaEval<bool>(nArea, () => Rt.VoDbBof());

		public virtual __Array DBStruct => Rt.__AreaEval<__Array>(nArea, () => Rt.DbStruct());

		public override bool Deleted => Rt.__AreaEval<bool>(nArea, () => Rt.VoDbDeleted());

		public override bool Eof => Rt.__AreaEval<bool>(nArea, () => Rt.VoDbEof());

		/// <summary>
		/// Builds a new XSharp.Error object on every read.
		/// </summary>
		public virtual XSharp.Error Error => new XSharp.Error();

		public override uint FCount => Rt.__AreaEval<uint>(nArea, () => Rt.FCount());

		public virtual string Filter => Rt.__AreaEval<string>(nArea, () => Rt.VoDbFilter());

		/// <summary>
		/// The getter and setter both act on nArea. The setter switches area explicitly around
		/// VoDbSetFound and restores it afterwards.
		/// </summary>
		public virtual bool Found
		{
			get => Rt.__AreaEval<bool>(nArea, () => Rt.VoDbFound());
			set
			{
				Rt.__pushWorkarea(nArea);
				Rt.VoDbSetFound(value);
				Rt.__popWorkarea();
			}
		}

		public override int LastRec => Rt.__AreaEval<int>(nArea, () => Rt.VoDbLastRec());

		/// <summary>
		/// Write-only. It stores the locate condition in the area, and Continue later resumes the
		/// search with it.
		/// </summary>
		public virtual __Usual LocateCondition
		{
			set
			{
				Rt.__pushWorkarea(nArea);
				Rt.VoDbSetLocate(value);
				Rt.__popWorkarea();
			}
		}

		public virtual __Date LUpdate => Rt.__AreaEval<__Date>(nArea, () => Rt.LUpdate());

		public virtual string OrdBagExt => Rt.__AreaEval<string>(nArea, () => Rt.VoDbOrdBagExt());

		public virtual string RDDName => Rt.__AreaEval<string>(nArea, () => Rt.VoDbRddName());

		/// <summary>
		/// The runtime returns an unsigned record number, which is cast to int here.
		/// </summary>
		public override int RecNo => (int)Rt.__AreaEval<uint>(nArea, () => Rt.VoDbRecno());

		public virtual __Array RLockList => Rt.__AreaEval<__Array>(nArea, () => Rt.DbRLockList());

		/// <summary>
		/// Mirrors LastRec, so it reports the value of VoDbLastRec.
		/// </summary>
		public override int RowCount => LastRec;

		/// <summary>
		/// Depends only on nArea and does not query the runtime.
		/// </summary>
		public virtual bool Used => nArea > 0;

		//
		//	Method Definitions
		//

		~cDBServer()
		{
			// Close returns immediately when nArea is 0, so finalizing a server that is already
			// closed does nothing.
			Close();
		}

		public override bool Append(bool lReleaseLocks)
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbAppend(lReleaseLocks));
		}

		public virtual bool ClearFilter()
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbClearFilter());
		}

		public virtual bool ClearIndex(string cIndexFile, __Usual cOrder)
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbOrdListClear(cIndexFile, cOrder));
		}

		public virtual bool ClearLocate()
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbClearLocate());
		}

		public virtual bool ClearRelation()
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbClearRelation());
		}

		/// <summary>
		/// Returns true without calling the runtime when nothing is open. Otherwise nArea is zeroed
		/// whatever VoDbCloseArea returned, so a second Close is a no-op.
		/// </summary>
		public override bool Close()
		{
			if (nArea == 0)
			{
				return true;
			}
			bool lRet;
			lRet = Rt.__AreaEval<bool>(nArea, () => Rt.VoDbCloseArea());
			nArea = 0;
			return lRet;
		}

		public virtual bool Commit()
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbCommit());
		}

		public virtual bool Continue()
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbContinue());
		}

		public override bool Delete()
		{
			bool lSuccess = false;
			uint nRecord;

			// Records the current position so that the same record is unlocked after the delete.
			nRecord = (uint)RecNo;

			// When Info(DBI_SUPPRESSDELETE) is true, the || skips RLock. Info raises an error
			// through ThrowError if the ordinal is rejected. If RLock fails, nothing is deleted
			// and the method returns false.
			if ((bool)Info(DBI_SUPPRESSDELETE) || RLock(nRecord))
			{
				lSuccess = Rt.__AreaEval<bool>(nArea, () => Rt.VoDbDelete());
				Unlock(nRecord);
			}
			return lSuccess;
		}

		public virtual bool Eval(__Usual bExecute, __Usual bForCondition, __Usual bWhileCondition, __Usual nNext, __Usual nRecord, bool lRest)
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbEval(bExecute, bForCondition, bWhileCondition, nNext, nRecord, lRest));
		}

		/// <summary>
		/// The value comes back through the ref argument, and stays default if VoDbFieldGet leaves
		/// it unset.
		/// </summary>
		public override __Usual FieldGet(uint nField)
		{
			Rt.__pushWorkarea(nArea);
			__Usual xValue = default;
			Rt.VoDbFieldGet(nField, ref xValue);
			Rt.__popWorkarea();
			return xValue;
		}

		public override __Usual FieldGetSym(__Symbol symField)
		{
			uint nField;
			// Resolves the symbol to a field position within this area, then reads the field by
			// number.
			nField = Rt.__AreaEval<uint>(nArea, () => Rt.FieldPosSym(symField));
			return FieldGet(nField);
		}

		public virtual __Usual FieldInfo(uint nOrdinal, uint nField)
		{
			__Usual xValue = default;

			// nOrdinal chooses which attribute is read, for example DBS_LEN for the width. A false
			// result from VoDbFieldInfo leads to ThrowError, and the NIL return follows that call.
			if (Rt.__AreaEval<bool>(nArea, () => Rt.VoDbFieldInfo(nOrdinal, nField, ref xValue)))
			{
				return xValue;
			}
			Classmate_Function.Functions.ThrowError("RDD", 0u, 0u, 0u, "Method FieldInfo", "Invalid Parameters");
			return __Usual._NIL;
		}

		public override string FieldName(uint nField)
		{
			return (string)FieldInfo(DBS_NAME, nField);
		}

		public override uint FieldPos(string cFieldName)
		{
			return Rt.__AreaEval<uint>(nArea, () => Rt.FieldPos(cFieldName));
		}

		public override bool FieldPut(uint nField, __Usual xValue)
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbFieldPut(nField, xValue));
		}

		public virtual bool FieldPutSym(__Symbol symField, __Usual xValue)
		{
			uint nField;
			nField = Rt.__AreaEval<uint>(nArea, () => Rt.FieldPosSym(symField));
			return FieldPut(nField, xValue);
		}

		public override int FieldTypeUsual(uint nField)
		{
			// Numeric fields are classified by their declared decimals. For example, N with 0
			// decimals gives USUAL_LONG and N(10,2) gives USUAL_FLOAT. Other field types take the
			// type of the value in the current record, so the area must be positioned.
			if (FieldInfo(DBS_TYPE, nField) == "N")
			{
				if (FieldInfo(DBS_DEC, nField) == 0)
				{
					return USUAL_LONG;
				}
				return USUAL_FLOAT;
			}
			else
			{
				return (int)Rt.UsualType(FieldGet(nField));
			}
		}

		public override int FieldWidth(uint nField)
		{
			// The length attribute arrives as a usual and is cast to int.
			return (int)FieldInfo(DBS_LEN, nField);
		}

		public virtual bool FLock()
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbFlock());
		}

		public override bool GoBottom()
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbGoBottom());
		}

		public virtual bool GoTo(__Usual nRecNo)
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbGoto(nRecNo));
		}

		public override bool GoTop()
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbGoTop());
		}

		public virtual __Usual Info(uint nOrdinal)
		{
			__Usual xValue = default;

			// Same pattern as FieldInfo. DBI_ ordinals such as DBI_SUPPRESSDELETE are read here.
			if (Rt.__AreaEval<bool>(nArea, () => Rt.VoDbInfo(nOrdinal, ref xValue)))
			{
				return xValue;
			}
			Classmate_Function.Functions.ThrowError("RDD", 0u, 0u, 0u, "Method Info", "Invalid Parameter");
			return __Usual._NIL;
		}

		public virtual bool Locate(__Usual bForCondition, __Usual bWhileCondition, int nNext, __Usual nRecord, bool lRest)
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbLocate(bForCondition, bWhileCondition, nNext, nRecord, lRest));
		}

		public virtual bool Open(string cFile, string cAlias, bool lShared = true, bool lReadOnly = false, __Array aRDDs = null)
		{
			// An empty alias is replaced by a generated one, and a null or empty driver array
			// falls back to DBFCDX.
			if (cAlias == "")
			{
				cAlias = Classmate_Rdd.Functions.GetUniqueAlias();
			}

			if (aRDDs == null || Rt.ALen(aRDDs) == 0)
			{
				aRDDs = (__Array)Classmate_Rdd.Functions.DBFCDX;
			}

			System.Reflection.Assembly oAssembly;
			Type oType;
			uint nCurrArea = 0;
			bool lSuccess = false;

			// A one-element array names a driver directly. A two-element array loads an assembly
			// from the module folder and looks up the type with throwOnError false and ignoreCase
			// true. Arrays of any other length leave lSuccess false and nCurrArea 0.
			if (Rt.ALen(aRDDs) == 1)
			{
				// Captures the selected area before VoDbUseArea(true, ...) opens the table in a
				// new area and selects it.
				nCurrArea = Rt.VoDbGetSelect();
				lSuccess = Rt.VoDbUseArea(true, (string)aRDDs[0], cFile, cAlias, lShared, lReadOnly);
			}
			else if (Rt.ALen(aRDDs) == 2)
			{
				oAssembly = System.Reflection.Assembly.LoadFile(Classmate_Rdd.PathHelper.ModulePath() + (string)aRDDs[0]);
				oType = oAssembly.GetType((string)aRDDs[1], false, true);

				if (oAssembly != null)
				{
					nCurrArea = Rt.VoDbGetSelect();
					lSuccess = Rt.VoDbUseArea(true, oType, cFile, cAlias, lShared, lReadOnly);
				}
			}

			if (lSuccess)
			{
				// After a successful open the new table's area is the selected one, so its number
				// becomes nArea.
				nArea = (int)Rt.VoDbGetSelect();
			}

			// Reselects the area that was current before Open, so the caller's selection is
			// unchanged. The out value overwrites nCurrArea and is not used.
			Rt.VoDbSelect(nCurrArea, out nCurrArea);

			return lSuccess;
		}

		public virtual bool OrdCreate(string cIndexFile, __Usual cOrder, string cKeyValue, __Usual bKeyValue, bool lUnique, XSharp.RDD.Support.DbOrderCondInfo sCondInfo)
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbOrdCreate(cIndexFile, cOrder, cKeyValue, bKeyValue, lUnique, sCondInfo));
		}

		public virtual bool OrdDestroy(string cIndexFile, __Usual cOrder)
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbOrdDestroy(cIndexFile, cOrder));
		}

		public virtual __Usual OrdInfo(uint nOrdinal, string cIndexFile, __Usual cOrder)
		{
			__Usual xValue = default;

			if (Rt.__AreaEval<bool>(nArea, () => Rt.VoDbOrderInfo(nOrdinal, cIndexFile, cOrder, ref xValue)))
			{
				return xValue;
			}
			Classmate_Function.Functions.ThrowError("RDD", 0u, 0u, 0u, "Method OrdInfo", "Invalid Parameter");
			return __Usual._NIL;
		}

		/// <summary>
		/// Reads the existing top scope when nScope is 0, and the bottom scope for any other value
		/// (for example, 1 reads DBOI_SCOPEBOTTOM). It then sets the new scope and returns the
		/// value it read first.
		/// </summary>
		public virtual __Usual OrdScope(int nScope, __Usual xValue)
		{
			__Usual xRet;
			if (nScope == 0)
			{
				xRet = OrdInfo(DBOI_SCOPETOP, "", __Usual._NIL);
			}
			else
			{
				xRet = OrdInfo(DBOI_SCOPEBOTTOM, "", __Usual._NIL);
			}
			Rt.__pushWorkarea(nArea);
			Rt.OrdScope(nScope, xValue);
			Rt.__popWorkarea();
			return xRet;
		}

		public virtual bool Pack()
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbPack());
		}

		/// <summary>
		/// Unlike Delete, it always takes the record lock first and returns false if the lock
		/// fails.
		/// </summary>
		public virtual bool Recall()
		{
			bool lSuccess = false;
			uint nRecord;

			nRecord = (uint)RecNo;
			if (RLock(nRecord))
			{
				lSuccess = Rt.__AreaEval<bool>(nArea, () => Rt.VoDbRecall());
				Unlock(nRecord);
			}
			return lSuccess;
		}

		public virtual __Usual RecordInfo(uint nOrdinal, __Usual nRecID)
		{
			__Usual xValue = default;

			if (Rt.__AreaEval<bool>(nArea, () => Rt.VoDbRecordInfo(nOrdinal, nRecID, ref xValue)))
			{
				return xValue;
			}
			Classmate_Function.Functions.ThrowError("RDD", 0u, 0u, 0u, "Method RecordInfo", "Invalid Parameter");
			return __Usual._NIL;
		}

		public virtual bool Reindex()
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbOrdListRebuild());
		}

		public virtual string Relation(int nPos)
		{
			string cRelation = "";

			// Returns an empty string when VoDbRelation fails, without raising an error.
			if (Rt.__AreaEval<bool>(nArea, () => Rt.VoDbRelation((uint)nPos, ref cRelation)))
			{
				return cRelation;
			}
			return "";
		}

		public virtual uint RelationWorkArea(uint nPos)
		{
			return Rt.__AreaEval<uint>(nArea, () => Rt.VoDbRSelect(nPos));
		}

		public override bool RLock(__Usual nRecNo)
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbRlock(nRecNo));
		}

		/// <summary>
		/// The return value of VoDbSeek is not used. The result is read from Found after the area
		/// is restored, and Found evaluates inside nArea itself.
		/// </summary>
		public virtual bool Seek(__Usual xValue, bool lSoftSeek)
		{
			Rt.__pushWorkarea(nArea);
			Rt.VoDbSeek(xValue, lSoftSeek);
			Rt.__popWorkarea();
			return Found;
		}

		public virtual bool SetFilter(__Usual bCondition, string cCondition)
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbSetFilter(bCondition, cCondition));
		}

		public virtual bool SetIndex(string cIndexFile, __Usual cOrder)
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbOrdListAdd(cIndexFile, cOrder));
		}

		public virtual bool SetOrder(string cIndexFile, __Usual cOrder)
		{
			// The previous order returned through the out argument is discarded.
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbOrdSetFocus(cIndexFile, cOrder, out _));
		}

		public virtual bool SetRelation(string cAlias, __Usual bRel, string cRel)
		{
			// Always passes an empty string as the final argument of VoDbSetRelation.
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbSetRelation(cAlias, bRel, cRel, ""));
		}

		public override bool Skip(int nRecords)
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbSkip(nRecords));
		}

		/// <summary>
		/// Also called by Delete and Recall with the record number captured before the change.
		/// </summary>
		public override bool Unlock(__Usual nRecNo)
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbUnlock(nRecNo));
		}

		public virtual bool Zap()
		{
			return Rt.__AreaEval<bool>(nArea, () => Rt.VoDbZap());
		}
	}
}
