/*
 * A table as it appears in one query, plus the TableAction enum naming SELECT, DELETE or UPDATE
 * use. An alias exposes its table, join type, dependencies, row estimate and column lookup. Its
 * state changes through SetSelected, SetJoinType, SetDependOn and SetOrigin, while IsKeyUpdate and
 * RequireSpooler are set directly through their setters.
 */
using System;
using System.Collections.Generic;
using SQL2DB.Language;
using SQL2DB.Op;


namespace SQL2DB.LogicalSchema
{
    public enum TableAction
    {
        SELECT,
        DELETE,
        UPDATE
    };

    public interface ITableAlias
    {
        public ITableDefinition Table
        {
            get;
        }

        public TableAction Action
        {
            get;
        }

        public bool CanSelect
        {
            get;
        }

        public IReadOnlyCollection<ITableAlias> DependOnTables
        {
            get;
        }

        public double EstimatedRowCount
        {
            get;
        }

        public bool HasAlias
        {
            get;
        }

        public bool IsSelected
        {
            get;
        }

        public bool IsKeyUpdate
        {
            get;set;
        }

        public bool IsOuter
        {
            get;
        }

        public JoinType JoinType
        {
            get;
        }

        public string Name
        {
            get;
        }

        public bool RequireSpooler
        {
            get;set;
        }

        public object Origin
        {
            get;
        }

        public bool MatchName(string name);

        /// <summary>
        /// throwif defaults to true, so GetQueryColumn(name) is the same call as
        /// GetQueryColumn(name, true).
        /// </summary>
        public IQueryColumn GetQueryColumn(object name, bool throwif = true);
        public IQueryTable GetQueryTable();

        public void SetSelected();

        public void SetJoinType(JoinType jointype);

        public void SetDependOn(IEnumerable<ITableAlias> aliases);

        public void SetOrigin(object origin);
    }
}
