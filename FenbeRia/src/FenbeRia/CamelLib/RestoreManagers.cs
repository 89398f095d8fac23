/*
 * Builds a JSON array describing every device folder under the Backup subfolder, plus the latest
 * backup time per category for the current user's own folder. GetAllBackupFileList walks device
 * folders, then their category subfolders, then the files directly inside each, adding one object
 * per device. A final object holding the times is appended after all devices. The user's folder is
 * picked by an exact name built from the decoded user name and the start of the IMEI.
 */
using System;
using System.IO;
using System.Net.Sockets;

using Newtonsoft.Json.Linq;

using FenbeRia.CamelLib.Module;

namespace FenbeRia.CamelLib
{
    class RestoreManagers
    {
        /// <summary>
        /// Root folder whose direct subfolders are treated as one folder per device.
        /// </summary>
        public string GetBackupPath()
        {
            return RalteroFolderManager.SubFolder["Backup"];
        }

        public JArray GetAllBackupFileList(DmUserHandle user)
        {
            //date  devicename contacts sms photo app video   last_backup_time
            //0     xxx-date    file    file    file    file    file    data
            //1     ......
            //N     null            file    file    file    file    file    data
            //20151105 name_0221 file file file file file 20151105115903
            //
            string myrootname = user.DecodedName + "_" + user.UserProfile.Imei.Substring(0, 4);
            // myrootname is the decoded name, an underscore and the first four IMEI characters;
            // Substring throws if the IMEI is shorter than four characters.
            JArray jlist = new JArray();
            DirectoryInfo root = new DirectoryInfo(this.GetBackupPath());
            DirectoryInfo[] deviceDirs = root.GetDirectories();

            //serialize last_backup_time
            JObject jbackuptime = new JObject();
            // Every category time starts as the string "null" and isnull as 0; this object is
            // added last, so it sits at the final index after all device objects.
            jbackuptime.Add("isnull", 0);
            jbackuptime.Add("last_backup_time_contact", "null");
            jbackuptime.Add("last_backup_time_sms", "null");
            jbackuptime.Add("last_backup_time_photo", "null");
            jbackuptime.Add("last_backup_time_app", "null");
            jbackuptime.Add("last_backup_time_video", "null");

            //itetate different devices
            bool flagmyroot = false;

            foreach (var deviceDir in deviceDirs)
            {
                JObject jdevicefile = new JObject();

                DirectoryInfo[] subdirs = deviceDir.GetDirectories();

                jdevicefile.Add("devicename", deviceDir.Name);

                flagmyroot = false;
                // Exact, case-sensitive match; only this folder feeds the times object, and
                // finding it sets isnull to 1.
                if (deviceDir.Name.Equals(myrootname))
                {
                    flagmyroot = true;
                    jbackuptime["isnull"] = 1;  
                }

                foreach (var subdir in subdirs)
                {
                    //serialize the files,and find the newest file
                    DateTime dt = subdir.CreationTime;

                    // The time starts at the category folder's creation time and, for the user's
                    // folder only, rises to the newest file write time, so an empty folder reports
                    // its creation time.
                    FileInfo[] subfiles = subdir.GetFiles();

                    string fileNames = "";

                    foreach (var subfile in subfiles)
                    {
                        // Each name is followed by a semicolon, so files a.vcf and b.vcf give
                        // "a.vcf;b.vcf;" and an empty folder gives an empty string.
                        fileNames += subfile.Name;
                        fileNames += ";";

                        if (flagmyroot == true)
                        {
                            if (subfile.LastWriteTime > dt)
                            {
                                //update last_backup_time when file is later than it
                                dt = subfile.LastWriteTime;
                            }
                        }
                    }//end of for:subfiles

                    // Fourteen zero-padded digits from year to second; a time of 8:05:09 ends in
                    // 080509.
                    string last_backup_time = String.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}", 
                    dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);

                    // Only these five folder names, matched case-sensitively, are reported; other
                    // subfolders are skipped, and a missing category is absent from the device
                    // object.
                    if (subdir.Name.Equals("contacts"))
                    {
                        jdevicefile.Add("contacts", fileNames);
                        if (flagmyroot == true)
                        {
                            jbackuptime["last_backup_time_contact"] = last_backup_time;
                        }
                    }
                    else if (subdir.Name.Equals("sms"))
                    {
                        jdevicefile.Add("sms", fileNames);
                        if (flagmyroot == true)
                        {
                            jbackuptime["last_backup_time_sms"] = last_backup_time;
                        }
                    }
                    else if (subdir.Name.Equals("photo"))
                    {
                        jdevicefile.Add("photo", fileNames);
                        if (flagmyroot == true)
                        {
                            jbackuptime["last_backup_time_photo"] = last_backup_time;
                        }
                    }
                    else if (subdir.Name.Equals("app"))
                    {
                        jdevicefile.Add("app", fileNames);
                        if (flagmyroot == true)
                        {
                            jbackuptime["last_backup_time_app"] = last_backup_time;
                        }
                    }
                    else if (subdir.Name.Equals("video"))
                    {
                        jdevicefile.Add("video", fileNames);
                        if (flagmyroot == true)
                        {
                            jbackuptime["last_backup_time_video"] = last_backup_time;
                        }
                    }
                }//end of for:subdirs
                jlist.Add(jdevicefile);
            }//end of for:device dirs

            jlist.Add(jbackuptime);
            return jlist;
        }
    }//endof class
}//end of namespace
