/*
 * Locator built from nested locators, so one locator can name several places.
 */
using System.Collections.Generic;
using BRIVOTEC.Consensus.Abstract;

namespace BRIVOTEC.Storage.Data
{
    public class ContentLocatorCollection : IContentLocator
    {
        public List<IContentLocator> Elements;
    }
}
