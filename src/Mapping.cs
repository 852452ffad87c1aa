/*
 * Keeps one integer-to-text table per mapping type. Each table is loaded from a controller file
 * made of "key,value" lines and reloaded whenever that file reports a change. Subscribers to
 * Changed are told of every reload, and each edit writes the whole table back to the file.
 * Mappings creates a Mapping the first time a type is requested, using the file path from the
 * controller configuration, and keeps it for later calls. Load, Save and Mappings.Set all lock the
 * Mapping instance itself, so a reload, an edit and a save never interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DRAVEVIO.Robotics.Paint.Logging;
using DRAVEVIO.Robotics.Paint.IO.FileServices;
using File = DRAVEVIO.Robotics.Paint.IO.FileServices.File;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    /// <summary>
    /// Being a SortedList keyed by int, the entries are always held, and therefore saved, in
    /// ascending key order.
    /// </summary>
    internal class Mapping : SortedList<int, string>
    {
        private string m_Type;
        private File m_File;

        /// <summary>
        /// With a null file the table stays empty and no change handler is attached, so it is never
        /// reloaded.
        /// </summary>
        internal Mapping(string type, File file)
        {
            try
            {
                m_Type = type;

                if (file == null) return;

                m_File = file;
                // The first load runs here, synchronously, so lookups work as soon as the
                // constructor returns. The handler is attached only after that load.
                m_File_Changed(m_File);
                m_File.ChangedLowPriority += new Handler<File>(m_File_Changed);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private void m_File_Changed(File sender)
        {
            try
            {
                // Load returns false only when reading or splitting the stream fails as a whole. A
                // bad line is logged and skipped inside Load and does not count as a failure.
                if (!this.Load(m_File.GetReadStream()))
                {
                    throw (new Exception("Load the mapping file '" + this.Type + "' failed!"));
                }
                FireChanged();
            }
            catch (Exception ex) { Log.Exception(ex); }
        }

        /// <summary>
        /// Each line is split at its first comma. The key is the text before that comma with spaces
        /// and tabs trimmed, and the value is everything after it, untrimmed. For example "
        /// 7\t,Red,2\r" becomes key 7 with value "Red,2". Lines without a comma are ignored. A line
        /// whose key does not parse, or whose key is already present, throws inside its own try
        /// block, so it is logged and dropped and the first occurrence wins.
        /// </summary>
        private bool Load(Stream stream)
        {
            try
            {
                //Just set it to empty when stream is null
                if (stream == null)
                {
                    lock (this)
                    {
                        base.Clear();
                    }
                    return true;
                }

                string[] lines = File.ReadToEnd(stream).Split('\n');

                lock (this)
                {
                    // The clear and the refill happen under one lock, so Set and Save, which lock
                    // the same object, never see a half-built table.
                    base.Clear();
                    foreach (string line in lines)
                    {
                        try
                        {
                            if (line.Length > 0)
                            {
                                string strLine = line.Replace("\r", "");
                                int indexof = strLine.IndexOf(',');

                                if (indexof != -1)
                                {
                                    int key = int.Parse(strLine.Substring(0, indexof).Trim(new Char[] { ' ', '\t' }));
                                    string value = strLine.Substring(indexof + 1);
                                    this.Add(key, value);
                                }
                            }
                        }
                        catch (Exception ex) { Log.Exception(ex); }
                    }
                }

                return true;
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
                return false;
            }
        }

        public string Type { get { return m_Type; } }

        /// <summary>
        /// Writes one "key,value\n" line per entry, which is the same format Load reads back. It
        /// returns the result of the file write, or false if anything throws.
        /// </summary>
        public bool Save()
        {
            try
            {
                lock (this)
                {
                    StringBuilder strLines = new StringBuilder();
                    foreach (KeyValuePair<int, string> item in this)
                    {
                        strLines.Append(item.Key.ToString());
                        strLines.Append(",");
                        strLines.Append(item.Value);
                        strLines.Append('\n');
                    }

                    return File.WriteAllText(m_File, strLines.ToString());
                }
            }
            catch (Exception ex) { Log.Exception(ex); return false; }
        }

        /// <summary>
        /// A missing key returns an empty string instead of throwing, so a missing key looks the
        /// same as a stored empty value.
        /// </summary>
        public string Get(int index)
        {
            if (!this.ContainsKey(index)) return string.Empty;
            return this[index];
        }

        private event Handler<Mapping> m_Changed;
        /// <summary>
        /// Adding a handler calls it at once with the current table, so a new subscriber gets the
        /// initial state without waiting for the next file change.
        /// </summary>
        public event Handler<Mapping> Changed
        {
            add
            {
                m_Changed += value;
                value(this);
            }
            remove
            {
                m_Changed -= value;
            }
        }

        /// <summary>
        /// Runs only after a successful reload.
        /// </summary>
        private void FireChanged()
        { if (m_Changed != null) m_Changed(this); }
    }

    /// <summary>
    /// Caches one Mapping per type string for a single controller.
    /// </summary>
    internal class Mappings
    {
        private Robotics.Paint.Controller.IRC5.Paint.Controller _controller;
        private Dictionary<string, Mapping> m_lstMappings;


        internal Mappings(DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Controller controller)
        {
            this._controller = controller;
            this.m_lstMappings = new Dictionary<string, Mapping>();
        }

        /// <summary>
        /// Returns an empty string both for a type without a configured file and for a key that is
        /// not in the table.
        /// </summary>
        public string Get(string type, int index)
        {
            Mapping mapping = this.Get(type);
            if (mapping != null)
            {
                return mapping.ContainsKey(index) ? mapping[index] : string.Empty;
            }
            return string.Empty;
        }

        public bool Set(string type, int index, string value)
        {
            try
            {
                Mapping mapping = this.Get(type);
                if (mapping == null)
                {
                    return false;
                }
                // Every Set rewrites the whole file. The in-memory change stays even if the save
                // fails. The list is changed under the lock that Load takes.
                lock (mapping)
                {
                    if (mapping.ContainsKey(index))
                    {
                        mapping[index] = value;
                    }
                    else
                    {
                        mapping.Add(index, value);
                    }
                }
                return mapping.Save();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Creates the Mapping on first request, inside the dictionary lock; this includes its
        /// initial file load. An empty configured path returns null and is not cached, so the next
        /// call asks the configuration again. Exceptions are logged and also give null.
        /// </summary>
        public Mapping Get(string type)
        {
            try
            {
                lock (this.m_lstMappings)
                {
                    if (!this.m_lstMappings.ContainsKey(type))
                    {
                        string path = this._controller.Configuration.GetPaintConfiguration(type);
                        if (String.IsNullOrEmpty(path))
                        {
                            return null;
                        }
                        File file = _controller.RobotController.FileServices.GetFile(_controller.RobotController.TranslatePath(path));
                        this.m_lstMappings.Add(type, new Mapping(type, file));
                    }
                    return this.m_lstMappings[type];
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
    }
}
