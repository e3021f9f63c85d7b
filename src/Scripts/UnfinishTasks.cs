/*
 * Saves and loads the list of unfinished download tasks as DataContractSerializer XML in
 * unfinishTasks.dat in the working directory, wrapped in an UnfinishTasks instance.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Documents;
using Microsoft.Win32;


using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;


using Form = System.Windows.Forms;


namespace YT4KDownloader
{
    [Serializable]
    public class UnfinishTasks
    {
        public List<OneTask> tasks;

        public static List<OneTask> readUnfinishTasks()
        {
            // A missing or zero-length file gives a new empty list rather than null.
            if (File.Exists(".\\unfinishTasks.dat" ))
            {
                FileInfo info = new FileInfo(".\\unfinishTasks.dat");
                if(info.Length > 0)
                {
                    FileStream fs = new FileStream(".\\unfinishTasks.dat", FileMode.Open);
                    DataContractSerializer serializer = new DataContractSerializer(typeof(UnfinishTasks));
                    UnfinishTasks ut = serializer.ReadObject(fs) as UnfinishTasks;
                    fs.Dispose();
                    fs.Close();
                    return ut.tasks;
                }
            }
            return new List<OneTask>();
            
        }

        public static void saveUnfinishTasks(List<OneTask> tasks)
        {
            // FileMode.Create overwrites any earlier file, so each save replaces the whole list.
            FileStream fs = new FileStream(".\\unfinishTasks.dat" , FileMode.Create);
            UnfinishTasks ut = new UnfinishTasks();
            ut.tasks = tasks;
            DataContractSerializer serializer = new DataContractSerializer(typeof(UnfinishTasks));
            serializer.WriteObject(fs, ut);
            fs.Dispose();
            fs.Close();
        }

    }
}
