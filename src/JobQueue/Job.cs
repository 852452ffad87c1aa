/*
 * Holds one job's values in an int array indexed by the constants below and builds its Program and
 * Material objects on first access. The constructor first fills every slot with -1 and then sets
 * six of them, so the second and third program options and all material options stay -1. Program
 * and Material are cached once created from the stored indexes and the shared mappings, and their
 * setters replace the cached object.
 */
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.JobQueue
{
    public class Job
    {
        /// <summary>
        /// Slot positions in _job; the array size of 11 covers the highest slot, 10.
        /// </summary>
        private const int JOB_ID = 0;
        private const int PROTECTED = 1;
        private const int QUANTITY = 2;
        private const int PROGRAM_INDEX = 3;
        private const int MATERIAL_INDEX = 4;
        private const int PROGRAM_OPTION_1 = 5;
        private const int PROGRAM_OPTION_2 = 6;
        private const int PROGRAM_OPTION_3 = 7;
        private const int MATERIAL_OPTION_1 = 8;
        private const int MATERIAL_OPTION_2 = 9;
        private const int MATERIAL_OPTION_3 = 10;

        Mappings _mappings;
        Program _program;
        Material _material;
        private int[] _job = new int[11];
        private string _path = string.Empty;

        internal Job(Mappings mappings, string path, int programIndex, int materialIndex, int jobOptions, int quantity, int id, int protectedJob)
        {
            // Must run before the assignments below, because it overwrites every slot with -1.
            Init();
            _mappings = mappings;
            _path = path;
            _job[PROGRAM_INDEX] = programIndex;
            _job[MATERIAL_INDEX] = materialIndex;
            // The single jobOptions value goes into the first program option slot, which JobOption
            // reads and writes.
            _job[PROGRAM_OPTION_1] = jobOptions;
            _job[QUANTITY] = quantity;
            _job[JOB_ID] = id;
            _job[PROTECTED] = protectedJob;
        }

        private void Init()
        {
            for (int i = 0; i < _job.Length; i++)
            {
                _job[i] = -1;
            }
        }

        public Program Program
        {
            get
            {

                if(_program == null)
                {
                    // Only a positive index gets a module path: the path, then M, then the index.
                    // For example, jobs/ and 7 give jobs/M7.mod, while 0 or the default -1 gets an
                    // empty path.
                    if(_job[PROGRAM_INDEX] > 0)
                    {
                        string paintMPath = string.Format("{0}M{1}.mod",_path, _job[PROGRAM_INDEX]);
                        _program = new Program(_mappings, _job[PROGRAM_INDEX], paintMPath);
                    }
                    else
                    {
                        _program = new Program(_mappings, _job[PROGRAM_INDEX], string.Empty);
                    }
                }

                return _program;
            }

            set
            {
                _program = value;
            }
        }



        public Material Material
        {
            get
            {
                if (_material == null)
                {
                    _material = new Material(_mappings, _job[MATERIAL_INDEX]);
                }
                return _material;
            }

            set
            {
                _material = value;
            }
        }

        public int JobOption
        {
            get
            {
                return _job[PROGRAM_OPTION_1];
            }
            set
            {
                _job[PROGRAM_OPTION_1] = value;
            }
        }

        public int Quantity
        {
            get
            {
                return _job[QUANTITY];
            }
            set
            {
                _job[QUANTITY] = value;
            }
        }

        public int ID
        {
            get
            {
                return _job[JOB_ID];
            }
            set
            {
                _job[JOB_ID] = value;
            }

        }
        public bool Protected
        {
            get
            {
                // Only a stored 1 counts as protected; 0, -1 or any other value reads as false.
                return _job[PROTECTED] == 1;
            }
        }
    }
}
