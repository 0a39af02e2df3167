/*
 * Opcode class values: Single is 0, Double is 1 and Variable is 3, with 2 unassigned.
 */
using System;
using Op = SQL2DB.Op;

namespace SQL2DB.Op
{
    public enum OpcodeClass 
    {
        Single = 0,
        Double = 1,
        Variable = 3
    }
}
