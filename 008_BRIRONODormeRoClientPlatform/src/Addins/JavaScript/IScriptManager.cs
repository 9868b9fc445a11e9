using System;

namespace BRIRONO.DormeRo.Client.Platform.Addins.JavaScript
{
    /// <summary>
    /// Implemented interface to interface with DormeRo's javascript manager
    /// </summary>
    public interface IScriptManager
    {

        /// <summary>
        /// The application injected javacript, alwasy loaded last
        /// </summary>
        string GlobalCustomJavaScript {get; set; }

        /// <summary>
        /// The application javascript literal, always loaded last, and always as a javascript
        /// </summary>
        string GlobalCustomInlineJavaScript { get; set; }

        /// <summary>
        /// The globally executed javascript
        /// </summary>
        string GlobalExecutedJavaScript { get; set; }

        /// <summary>
        /// To interface a C# class and/or selected class methods with javascript
        /// </summary>
        /// <param name="instance">instance of C# object to interface</param>
        /// <param name="interfaceName">The name to reference the external object while in javascript, default=null=C# object</param>
        /// <returns>true on success</returns>
        bool RegisterJavaScriptInterface(object instance, string interfaceName = null);
        /// <summary>
        /// To interface a C# class and/or selected class methods with javascript
        /// </summary>
        /// <param name="type">Class of C# object type to interface</param>
        /// <param name="interfaceName">The name to reference the external object while in javascript, default=null=C# object</param>
        /// <returns>true on success</returns>
        bool RegisterJavaScriptInterface(Type type, string interfaceName = null);

    }
}
