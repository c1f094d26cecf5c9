// Stand-in for Android.Database (Mono.Android): ICursor and MatrixCursor, an in-memory table.
using System;
using System.Collections.Generic;

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int Count { get; }
        bool MoveToFirst();
        bool MoveToNext();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        long GetLong(int columnIndex);
        int GetInt(int columnIndex);
        void Close();
    }

    public class MatrixCursor : Java.Lang.Object, ICursor
    {
        private readonly string[] _columns;
        private readonly List<object[]> _rows = new List<object[]>();
        private int _position = -1;

        public MatrixCursor(string[] columnNames)
        {
            _columns = columnNames;
        }

        public int Count => _rows.Count;

        public void AddRow(object[] columnValues) => _rows.Add(columnValues);

        public bool MoveToFirst() => Move(0);

        public bool MoveToNext() => Move(_position + 1);

        public int GetColumnIndex(string columnName) => Array.IndexOf(_columns, columnName);

        public string GetString(int columnIndex) => Value(columnIndex)?.ToString();

        public long GetLong(int columnIndex) => Convert.ToInt64(Value(columnIndex) ?? 0L);

        public int GetInt(int columnIndex) => Convert.ToInt32(Value(columnIndex) ?? 0);

        public void Close() => _rows.Clear();

        /// <summary>
        /// Reading before the first row or past the last throws ArgumentOutOfRangeException here;
        /// Android's MatrixCursor throws CursorIndexOutOfBoundsException.
        /// </summary>
        private object Value(int columnIndex) => _rows[_position][columnIndex];

        private bool Move(int position)
        {
            _position = Math.Min(position, _rows.Count);
            return _position < _rows.Count;
        }
    }
}
