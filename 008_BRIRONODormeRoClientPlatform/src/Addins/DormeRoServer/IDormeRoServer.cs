using System;
using System.Linq;

namespace BRIRONO.DormeRo.Client.Platform.Addins.DormeRoServer
{
    /// <summary>
    /// Implemented by DormeRo to ship to interfaces over to addins
    /// </summary>
    public interface IDormeRoServer
    {

        /// <summary>
        /// Method to request the DormeRo Background Service create a new App Log
        /// </summary>
        /// <param name="groupName">The group to associate the App Log with</param>
        /// <param name="message">The message of the App Log</param>
        /// <returns>Guid of the App Log on success else null</returns>
        Guid? CreateAppLog(string groupName, string message);
        
        /// <summary>
        /// Method to attach Data to an already existing App Log
        /// </summary>
        /// <param name="appLogId">The id returned from the CreateAppLog function</param>
        /// <param name="name">The name to use to reference the data</param>
        /// <param name="value">The value of the data</param>
        /// <returns>The data record id on success else null</returns>
        Guid? AddAppLogData(Guid appLogId, string name, string value);

    }
}
