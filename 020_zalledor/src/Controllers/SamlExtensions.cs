/*
 * Converts a SamlError into a failed ResponseObject whose errorMessage is the error's integer
 * value as text.
 */
using ValdeRo.Shared.Models;

namespace zalledor.Controllers;

public static class SamlExtensions
{
    public static ResponseObject ToResponseObject(this SamlError error)
    {
        return new ResponseObject
        {
            success = false,
            errorMessage = ((int)error).ToString()
        };
    }
}   
