/*
 * Logger handed to modules; only Error takes an exception along with the message.
 */
using System;

namespace DalroLia.V2.Contracts;

public interface IModuleLogger
{
    void Information(string message);

    void Warning(string message);

    void Error(string message, Exception exception);
}
