/*
 * Declares a request header with a single public Action string.
 */
using System;

namespace BRIVOTEC.Consensus.Data
{
    public class ControlRequestHeader
    {
		public string Action;
    }
}
