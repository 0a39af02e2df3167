/*
 * Multiplies two sparse matrices using caller-supplied add and multiply functions. Each result
 * cell is the dot product of a left row and a right column, and default results are not stored
 * because Set drops them.
 */
namespace Common;

using System;
using System.Collections.Generic;

public class SparseMatrixMultiply<E>
{
    private readonly Func<E, E, E> _add;
    private readonly Func<E, E, E> _multiply;

    public SparseMatrixMultiply(Func<E, E, E> add, Func<E, E, E> multiply) => (_add, _multiply) = (add, multiply);

    public SparseMatrix<E> Multiply(SparseMatrix<E> l, SparseMatrix<E> r)
    {
        var result = new SparseMatrix<E>(l.RowCount, r.ColumnCount);

        // Every cell is computed, so the work does not shrink with sparsity.
        for (var lr = 0; lr < l.RowCount; lr++)
        {
            for (var rc = 0; rc < r.ColumnCount; rc++)
            {
                result.Set(lr, rc, Zip(l.GetRow(lr), r.GetColumn(rc))!);
            }
        }
        return result;
    }

    private E Zip(IEnumerable<E?> l, IEnumerable<E?> r)
    {
        E result;
        var i = l.GetEnumerator();
        var j = r.GetEnumerator();
        result = default!;
        // The sum starts at default and stops at the shorter sequence. For the rows [1, 2] and
        // column [3, 4] with int operations: 0 + 3 = 3, then 3 + 8 = 11.
        while (i.MoveNext() && j.MoveNext())
        {
            result = _add(result!, _multiply(i.Current!, j.Current!));
        }

        return result;
    }
}
