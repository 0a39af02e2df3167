/*
 * Presents an engine result, a sequence of record sets each holding records, through IDataReader.
 * The record-set enumerator is created lazily by the first member that needs it and is positioned
 * on the first set at once, so the reader starts on the first result as ADO.NET expects. A record
 * enumerator is then created on the first Read of each set and discarded by NextResult. Typed
 * getters share one validation path that requires a current record, rejects NULL and widens only
 * int to long. Members without an implementation throw NotSupportedException.
 */
namespace SQL2DB.Client;

using System;
using System.Collections.Generic;
using System.Data;
using SQL2DB.Exceptions;
using SQL2DB.Interfaces;
using SQL2DB.PhysicalSchema;
using SQL2DB.Records;
 
internal class VdbDataReader : IDataReader {

    /// <summary>
    /// Null when the result holds no record sets, and after Close.
    /// </summary>
    private IEnumerator<RecordSet> _itset;
    private IEnumerator<Record> _itrecord;
    private IEnumerable<RecordSet> _rset;
    /// <summary>
    /// Guards InitializeResultIterator so the underlying enumerable is enumerated only once.
    /// </summary>
    private bool _wasstarted;
    /// <summary>
    /// Set by Close and also when NextResult runs past the last set, whereas IsClosed is set only
    /// by Close.
    /// </summary>
    private bool _closed;

    public int Depth => 0;

    public bool IsClosed { get; private set; }

    /// <summary>
    /// Reports the Count of the current record set, or -1 when the reader is closed or there is no
    /// set.
    /// </summary>
    public int RecordsAffected {
        get {
            if (IsClosed)
                return -1;
            InitializeResultIterator();
            return _itset?.Current?.Count ?? -1;
        }
    }

    public int FieldCount {
        get {
            if (!IsClosed)
                InitializeResultIterator();
            return CurrentSet?.FieldCount ?? 0;
        }
    }

    private RecordSet CurrentSet => _itset?.Current;

    public VdbDataReader(IDataEngineResult result) {
        _rset = result.RecordSets;
    }
        
    public DataTable GetSchemaTable() {
        InitializeResultIterator();
        if (_itset?.Current != null)
            return new VdbSchemaTable(_itset.Current);
        else
            throw new Exception("no current recordset.");
    }

    public bool NextResult() {
        InitializeResultIterator();
        _itrecord = null!;
        // Initialization already sits on the first set, so the first call moves to the second.
        // Once MoveNext fails, _closed becomes true and every later call returns false.
        return _closed ? false : _itset?.MoveNext() == true ? true : !(_closed = true);
    }

    public bool Read() {
        InitializeResultIterator();
        if (_itset?.Current == null)
            return false;
        // The record enumerator persists across Read calls within a set and is rebuilt only after
        // NextResult has cleared it.
        InitializeRecordIterator();
        return _itrecord.MoveNext();
    }

    public void Close() {
        IsClosed = true;
        _closed = true;
        _itset = null!;
        _itrecord = null!;
        _rset = null!;
    }

    public string GetName(int i) {
        InitializeResultIterator();
        return _itset.Current.Layout.Fields[i].Name;
    }

    public int GetOrdinal(string name) {
        throw new NotSupportedException();
    }

    public Type GetFieldType(int i) {
        InitializeResultIterator();
        return _itset.Current.Layout.Fields[i].DataType.GetRuntimeType();
    }

    public bool GetBoolean(int i) {
        throw new NotSupportedException();
    }

    public byte GetByte(int i) {
        throw new NotSupportedException();
    }

    public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) {
        int offset = (int)fieldOffset;
        byte[] blob = ValidateRecordValue<byte[]>(i);
        // Copies at most length bytes starting at fieldOffset. For example, a 10-byte blob read at
        // offset 4 with length 100 returns 6.
        int count = blob.Length - offset;
        if (count > length)
            count = length;
        Array.Copy(blob, offset, buffer, bufferoffset, count);
        return count;
    }

    public char GetChar(int i) {
        throw new NotSupportedException();
    }

    public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) {
        throw new NotSupportedException();
    }

    public IDataReader GetData(int i) {
        throw new NotSupportedException();
    }

    public string GetDataTypeName(int i) {
        throw new NotSupportedException();
    }

    public DateTime GetDateTime(int i) {
        return
            ValidateRecordValue<DateTime>(i)
            ;
    }

    public decimal GetDecimal(int i) {
        throw new NotSupportedException();
    }

    public double GetDouble(int i) {
        return
            ValidateRecordValue<double>(i)
            ;
    }

    public float GetFloat(int i) {
        throw new NotSupportedException();
    }

    public Guid GetGuid(int i) {
        throw new NotSupportedException();
    }

    public short GetInt16(int i) {
        throw new NotSupportedException();
    }

    public int GetInt32(int i) {
        return
            ValidateRecordValue<int>(i)
            ;
    }

    public long GetInt64(int i) {
        return
            ValidateRecordValue<long>(i)
            ;
    }

    public string GetString(int i) {
        return
            ValidateRecordValue<string>(i)
            ;
    }

    /// <summary>
    /// Returns the raw field value, which is null rather than DBNull.Value for NULL; IsDBNull below
    /// relies on this.
    /// </summary>
    public object GetValue(int i) {
        ValidateRecordField(i);
        return _itrecord.Current[i];
    }

    public int GetValues(object[] values) {
        if (_itrecord == null || _itrecord.Current == null)
            throw new Exception("no current record.");
        // Fills only as many slots as both the array and the record allow. For example, 3 slots
        // over 5 fields copies 3 values and returns 3.
        int count = Math.Min(values.Length, _itset.Current.FieldCount);
        for (int index = 0; index < count; index++) {
            values[index] = _itrecord.Current[index];
        }
        return count;
    }

    public bool IsDBNull(int i) {
        ValidateRecordField(i);
        return _itrecord.Current[i] == null;
    }

    public object this[string name] {
        get {
            throw new NotSupportedException();
        }
    }

    public object this[int i] {
        get {
            throw new NotSupportedException();
        }
    }

    public void Dispose() {
        Close();
    }
    private void InitializeResultIterator() {
        if (!_closed  && !_wasstarted) {
            _wasstarted = true;
            _itset = _rset.GetEnumerator();
            if (!_itset.MoveNext())
                _itset = null!;
        }
    }

    private void InitializeRecordIterator() {
        if (_itrecord == null)
            _itrecord = _itset.Current.GetEnumerator();
    }

    /// <summary>
    /// A field holding int 7 requested as long passes through TryPromoteValue and returns 7L. A
    /// long requested as int throws IncompatibleDataTypeException. NULL always throws, so callers
    /// check IsDBNull first.
    /// </summary>
    private T ValidateRecordValue<T>(int i) {
        ValidateRecordField(i);
        object value = _itrecord.Current[i];
        if (value == null)
            throw new RecordFieldNullException(
                $"E2151-27: record value NULL cannot be converted into [{typeof(T).Name}].");
        if (value is T t)
            return t;
        if (TryPromoteValue(typeof(T), ref value))
            return (T)value;
        throw new IncompatibleDataTypeException(typeof(T), value.GetType());
    }

    private bool TryPromoteValue(Type type, ref object value) {
        if (type == typeof(long) && value is int i32) { value = (long)i32; return true; }
        return false;
    }

    private void ValidateRecordField(int i) {
        if (_itrecord == null || _itrecord.Current == null)
            throw new ClientException(DB_STATUS.E_DATA_RECORD_NONE, "no current record.");
        // Only the upper bound is tested, against the current set's FieldCount.
        if (i >= _itset.Current.FieldCount)
            throw new ClientException(DB_STATUS.E_DATA_FIELD_INDEX_INVALID, "bad field index.");
    }

}
