/*
 * Holds the store path and proxy settings and saves them with DataContractSerializer to
 * userConfig.dat in the working directory.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;


using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;


using Form = System.Windows.Forms;


namespace YT4KDownloader
{
    [Serializable]
    public class UserConfig
    {
        public String storePath { get; set; }
        public String proxy { get; set; }
        public String proxyPort { get; set; }
        public String proxyUser { get; set; }
        public String proxyPwd { get; set; }
        public void saveData()
        {
            // FileMode.Create replaces the previous file with the current values.
            FileStream fs = new FileStream(".\\userConfig.dat", FileMode.Create);
            DataContractSerializer serializer = new DataContractSerializer(typeof(UserConfig));
            serializer.WriteObject(fs, this);
            fs.Dispose();
            fs.Close();

        }

        public static UserConfig ReadUserConfig()
        {
            if ( File.Exists(".\\userConfig.dat"))
            {
                FileStream fs = new FileStream(".\\userConfig.dat", FileMode.Open);
                DataContractSerializer serializer = new DataContractSerializer(typeof(UserConfig));
                UserConfig u = serializer.ReadObject(fs) as UserConfig;
                fs.Dispose();
                fs.Close();
                return u;
            } else {
                // Without a saved file, every setting starts as null.
                return new UserConfig();
            }
        }


    }
}
