/*
 * Tracks one file's path, upload State, optional Url and a Name stamped from the local clock at
 * construction; CurrentStateText maps the state to German status text for display.
 */
using System;

namespace VelbeNo {
    public class QueuedFile
    {
        private string _Name;

        public enum State
        {
            Queued = 1,
            Uploading,
            Analyzing,
            Failed,
            /// <summary>
            /// Set explicitly to 6, so no member has value 5; casting 5 to State gives an unnamed
            /// value that CurrentStateText reports as the fallback.
            /// </summary>
            Finished = 6,
        };

        public QueuedFile(string filepath, State state)
        {
            CurrentState = state;
            FilePath = filepath;
            // Second precision, so files queued within the same second get identical names.
            _Name = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Url = null;
        }

        public string Url { get; set; }

        public string FilePath { get; set; }

        public State CurrentState { get; set; }
        public string CurrentStateText
        {
            get {
                switch (CurrentState)
                {
                    case State.Queued:
                        return "Warten auf upload";
                    case State.Uploading:
                        return "Wird hochgeladen";
                    case State.Analyzing:
                        return "Wird am Server analysiert";
                    case State.Failed:
                        return "Upload fehlgeschlagen";
                    case State.Finished:
                        return "fertig";
                }
                return "????";
            }
        }

        public string Name
        {
            get { return _Name; }
        }
    }
}
