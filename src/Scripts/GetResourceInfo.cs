/*
 * Declares an internal class whose only state is a private url string field, with no methods.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;


using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;


using Form = System.Windows.Forms;

namespace YT4KDownloader
{
    class GetResourceInfo
    {
        /// <summary>
        /// Defaults to null, since no constructor or initializer in the class sets it.
        /// </summary>
        String url;

    }
}
