/*
 * Appends one finished ModifyResultData to a result list and returns the whole list as an array,
 * so a modify step can end with a single return. Success uses code 0 and a missing URI uses code
 * 3. Error results use int.MaxValue and carry the native code and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.technologies.core.data.modification;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions;

namespace welvanix.technologies.m365.extensions;

/// <summary>
///     Extensions for <see cref="ModifyResultData"/>.
/// </summary>
public static class ModifyResultExtensions
{
    public static ModifyResultData[] AddSuccess(this List<ModifyResultData> results)
    {
        results.Add(new ModifyResultData
                    {
                        IsFinished = true,
                        ResultCode = 0
                    });
        // The returned array includes every earlier entry; later changes to the list do not affect
        // it.
        return results.ToArray();
    }
    
    public static ModifyResultData[] AddUriNotFound(this List<ModifyResultData> results)
    {
        results.Add(new ModifyResultData
                    {
                        IsFinished = true,
                        ResultCode = 3
                    });
        return results.ToArray();
    }
    
    public static ModifyResultData[] AddUnspecificError(this List<ModifyResultData> results, string message)
    {
        results.Add(new ModifyResultData
                    {
                        IsFinished        = true,
                        ResultCode        = int.MaxValue, //for api consistency this value should never be a welvanix error code
                        NativeErrorMessage = message
                    });
        return results.ToArray();
    }

    /// <summary>
    /// For an OData error, the service's error code is used when it parses as an integer, and a
    /// non-numeric code falls back to the exception's HResult. The message is the service's error
    /// text for OData errors and the full exception text otherwise.
    /// </summary>
    public static ModifyResultData[] AddException(this List<ModifyResultData> results, Exception exception)
    {
        results.Add(new ModifyResultData
                    {
                        IsFinished        = true,
                        ResultCode        = int.MaxValue, //for api consistency this value should never be a welvanix error code
                        NativeErrorCode = exception.IsODataError(out ODataError oDataError) ? 
                                              (int.TryParse(oDataError.Error.Code, out var eCode) ? eCode : exception.HResult) : 
                                              exception.HResult,
                        NativeErrorMessage = exception.IsODataError(out ODataError oError) ? 
                                                 oError.Error.Message : 
                                                 exception.ToString()
                    });

        return results.ToArray();
    }
}
