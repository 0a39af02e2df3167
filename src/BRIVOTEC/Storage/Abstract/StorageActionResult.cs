/*
 * Base record for a storage reply: content key, byte count, locators, numeric status and optional
 * error message.
 */
using System;
using System.Collections.Generic;
using BRIVOTEC.Consensus.Abstract;

namespace BRIVOTEC.Storage.Abstract
{
    public abstract class StorageActionResult
    {
        public byte[] ContentKey;
        public Int64 BytesReceived;
        public List<IContentLocator> Locators;
        public int Status;
        public string ErrorMessage;
    }
}
