/*
 * Input-only command parameter whose name is frozen once it joins a collection and whose value
 * changes are reported to that collection.
 */
namespace SQL2DB.Client;

using System;
using System.Data;
using SQL2DB.Exceptions;
using SQL2DB.PhysicalSchema;

internal class VdbParameter : IDbDataParameter {

    private VdbParameterCollection? _parent;
    private string? _name;
    object? _value;

    public byte Precision { get; set; }

    public byte Scale { get; set; }

    public int Size { get; set; }

    public DbType DbType { get; set; }

    /// <summary>
    /// Every parameter is an input, and assigning a direction throws.
    /// </summary>
    public ParameterDirection Direction {
        get => ParameterDirection.Input;
        set => throw new NotSupportedException();
    }

    public bool IsNullable => true;

    public string ParameterName {
        get => _name!;
        set => SetParameterName(value);
    }

    public string? SourceColumn { get; set; }

    public DataRowVersion SourceVersion {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public object? Value {
        get => _value;
        set => SetValue(value);
    }

    public VdbParameter() {

    }

    public VdbParameter(string name) {
        ParameterName = name;
    }

    /// <summary>
    /// A parameter belongs to one collection for life. A second SetParent throws, even when it
    /// names the same collection.
    /// </summary>
    internal void SetParent(VdbParameterCollection parent) {
        if (_parent != null)
            throw new VdbParameterException(DB_STATUS.E_PARAMETER_ALREADY, "E4405-10: parameter is already in a collection.");
        _parent = parent;
    }

    /// <summary>
    /// Renaming after insertion throws, because the collection's dictionary is keyed by the name
    /// the parameter had when it was added.
    /// </summary>
    private void SetParameterName(string? value) {
        if (_parent != null)
            throw new VdbParameterException(
                DB_STATUS.E_PARAMETER_ALREADY,
                "cannot change the name of a parameter that is already in a collection."
                );
        _name = value;
    }

    /// <summary>
    /// The value is stored first, then the owning collection is told so that it can notify its
    /// command. A parameter outside any collection notifies nobody.
    /// </summary>
    private void SetValue(object? value) {
        _value = value;
        _parent?.NotifyParameterValueChanged(this);
    }
}
