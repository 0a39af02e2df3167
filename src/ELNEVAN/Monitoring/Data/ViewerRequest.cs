/*
 * Viewer request naming an action and, when set, its target contingent.
 */
using System;

namespace ELNEVAN.Monitoring.Data
{
    public class ViewerRequest
    {
        public string? Action;
        public string? ContingentName;
    }
}
