/*
 * Carries one service resolver request or result: action, service name, depth limit, endpoint list
 * and status, with a chaining helper for adding endpoints.
 */
using System.Collections.Generic;

namespace BRIVOTEC.Network.Logical.Data;

    public class ServiceResolverElement
    {
        public ServiceResolverAction Action;

        public string ServiceName;
        public int MaximumDepth;
        public List<ServiceEndpointDescriptor> Endpoints;

        public string ErrorMessage;

        public ServiceResolverStatusCode StatusCode;

        public ServiceResolverElement()
        {

        }


        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares the Endpoints list; once that list
        /// exists, WithEndpoint on either copy changes both.
        /// </summary>
        public ServiceResolverElement Clone()
        {
            return (ServiceResolverElement)this.MemberwiseClone();
        }

        public override string ToString()
        {
            return "SRE(" + this.Action.ToString() + ")";
        }

        public ServiceResolverElement WithEndpoint(ServiceEndpointDescriptor sep)
        {
            if (sep != null)
            {
                this.Endpoints = (this.Endpoints ?? new ());

                this.Endpoints.Add(sep);
            }

            return this;
        }
    }
