/*
 * Exception whose message starts with "E4062-11: service status [code]: " before the given text.
 */
using System;
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network.Exceptions;

public class ServiceStatusException: Exception
{
    public ServiceStatusException(ServiceStatusCode code, string message): base($"E4062-11: service status [{code}]: {message}")
    {

    }
}
