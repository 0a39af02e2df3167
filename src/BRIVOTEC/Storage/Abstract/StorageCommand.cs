/*
 * Base record for a storage request: content key, declared content length and optional retention
 * parameters.
 */
using System;
using System.Collections.Generic;
using DRATAVEL.Data;

namespace BRIVOTEC.Storage.Abstract
{
    public abstract class StorageCommand
    {
        public byte[] ContentKey;
        public Int64 ContentLength;
        public List<RetentionParameters> Retention;
    }

}
