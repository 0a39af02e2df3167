/*
 * Stores only non-default entries, as a dictionary of row dictionaries. The bounds grow to the
 * largest index ever set and do not shrink. Get, GetRow and GetColumn fill gaps with default,
 * while Set with a default value removes the entry and drops a row left empty.
 */
namespace Common;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public class SparseMatrix<E>
{
    private class Row : Dictionary<int, E> { }

    int _maxrow, _maxcol;

    readonly Dictionary<int, Row> _rows;

    public int RowCount { get => 1 + _maxrow; }

    public int ColumnCount { get => 1 + _maxcol; }

    public IEnumerable<int> NonEmptyRows { get => _rows.Keys; }

    /// <summary>
    /// Lazily yields indices below RowCount that have no stored entries.
    /// </summary>
    public IEnumerable<int> EmptyRows
    {
        get
        {
            for (var r = 0; r < RowCount; r++)
            {
                if (!_rows.ContainsKey(r))
                {
                    yield return r;
                }
            }
        }
    }

    public int NumberOfNonEmptyRows { get => _rows.Count; }

    public SparseMatrix(int rows = 0, int columns = 0)
    {
        _rows = new();
        // Sizes of 0 or 1 both give a bound of 0, so RowCount and ColumnCount start at least at 1;
        // rows = 3 gives RowCount 3.
        _maxrow = (1 < rows) ? (rows - 1) : 0;
        _maxcol = (1 < columns) ? (columns - 1) : 0;
    }

    public string ToDebugString()
    {
        var buffer = new StringBuilder();
        for (var r = 0; r < RowCount; r++)
        {
            _rows.TryGetValue(r, out var row);

            // "- " marks rows with no stored entries.
            buffer.Append((null == row) ? "- " : "  ");

            foreach (var e in GetRow(r))
            {
                // Null entries print as "."; default value-type entries print their value.
                var s = (null == e) ? "." : e.ToString()!;
                buffer.Append(s.PadLeft(8));
            }
            buffer.AppendLine();
        }
        return buffer.ToString();
    }

    public IEnumerable<E?> GetRow(int r)
    {
        // A missing row yields ColumnCount defaults.
        var columns = new E[ColumnCount];

        if (_rows.TryGetValue(r, out var row))
        {
            for (var c = 0; c < ColumnCount; c++)
            {
                row.TryGetValue(c, out columns[c]);
            }
        }
        return columns;
    }

    public IEnumerable<E?> GetColumn(int c)
    {
        var rows = new E[RowCount];

        for (var r = 0; r < RowCount; r++)
        {
            if (_rows.TryGetValue(r, out var row))
            {
                row.TryGetValue(c, out rows[r]);
            }
        }

        return rows;
    }

    public E? Get(int r, int c)
    {
        E? e = default;
        if (_rows.TryGetValue(r, out var row))
        {
            row.TryGetValue(c, out e);
        }
        return e;
    }

    public void Set(int r, int c, E value)
    {
        // "Zero" means equal to default, e.g. 0 for int or null for references.
        var zero = EqualityComparer<E>.Default.Equals(value, default);
        if (!_rows.TryGetValue(r, out var row))
        {
            if (!zero)
            {
                row = new();
                _rows.Add(r, row);
                row[c] = value;
            }
        }
        else if (!zero)
        {
            row[c] = value;
        }
        else
        {
            // Removing a row's last entry removes the row, so NonEmptyRows lists only rows with
            // entries.
            if (row.Remove(c) && !row.Any())
            {
                _rows.Remove(r);
            }
        }

        // The bounds grow even when a default value is set at a new index.
        _maxrow = Math.Max(_maxrow, r);
        _maxcol = Math.Max(_maxcol, c);
    }
}
