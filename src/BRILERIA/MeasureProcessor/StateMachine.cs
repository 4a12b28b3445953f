/*
 * Drives a serial sound level meter through a fixed list of ASCII command steps and interprets its
 * replies. One of the three Init overloads builds the step table: a ten-step reset sequence, a
 * single repeating noise-data poll, or a five-step login-and-configure sequence. The caller then
 * loops: GetCommand hands out the current step's bytes and sleep time, ProcessCommandResult parses
 * any reply, and CheckTimeOut guards steps that wait too long. MyCurrentStepIndex and MyWorkPoint
 * are shared by these calls, so GetCommand must run before the matching ProcessCommandResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace BRILERIA
{
    public class StateMachine
    {
        public enum StateMachineState
        {
            Start,
            Processing,
            Finished,
            NeedControl,
            WaitTimeOut,
        }

        public enum CommandType
        {
            Normal,
            Semaphore,
        }

        private enum CmdProcResult
        {
            Failed,
            Success,
            Continue,
        }

        /// <summary>
        /// One entry of the step table. A ResultSize of zero means no reply is awaited, so
        /// GetCommand moves straight to SuccessStep. Any other size keeps the machine on this step
        /// until a reply parser advances it or CheckTimeOut ends it.
        /// </summary>
        private struct SingleStep
        {
            public CommandType CmdType;
            public Semaphore ReleaseSem;
            public int CurrStep;
            public byte[] Command;
            public int ResultSize;
            public int FailStep;
            public int SuccessStep;
            /// <summary>
            /// Milliseconds the caller is told to wait after sending Command; GetCommand only
            /// reports it.
            /// </summary>
            public int SleepTime;
            /// <summary>
            /// Chooses the reply parser in ProcessCommandResult: 0 login check, 1 noise data, 2
            /// reset check; other values ignore the reply.
            /// </summary>
            public int ProcessFlag;
            public bool NeedTimeOut;
            public int TimeOut;
            /// <summary>
            /// Set by GetCommand when a step that expects a reply is issued; CheckTimeOut measures
            /// elapsed time from here.
            /// </summary>
            public DateTime StartTime;
        }

        private int MyCurrentStepIndex = 0;
        private SingleStep[] MyStepSet = null;
        private float[] MyNoiseDataArray = null;
        /// <summary>
        /// Becomes Finished when GetCommand's index reaches the end of the table, when a reset
        /// reply is accepted, or when a reset times out.
        /// </summary>
        private StateMachineState MyWorkPoint = StateMachineState.Start;
        private SLMResetState MySLMResetResult;

        public StateMachineState State
        {
            get
            {
                return MyWorkPoint;
            }
        }

        /// <summary>
        /// Builds the reset sequence and records progress in the supplied SLMResetState, which this
        /// machine later updates in place.
        /// </summary>
        public void Init(SLMResetState SLMResetResult)
        {
            MyWorkPoint = StateMachineState.Processing;
            MyCurrentStepIndex = 0;
            MySLMResetResult = SLMResetResult;
            MySLMResetResult.ResetStatus = SLMResetState.SLMResetStatus.InProcess;
            MySLMResetResult.ResetStartTime = DateTime.Now;

            MyStepSet = new SingleStep[10];
            int StepCounter = 0;

            // Steps 0 to 8 expect no reply, so each GetCommand call sends the same reset command
            // once and moves on, giving nine sends before the waiting step.
            for (StepCounter = 0; StepCounter < 10; StepCounter++)
            {
                MyStepSet[StepCounter].Command = Encoding.ASCII.GetBytes("IRESET\r\n");
                MyStepSet[StepCounter].CurrStep = StepCounter;
                MyStepSet[StepCounter].FailStep = 0;
                MyStepSet[StepCounter].SuccessStep = StepCounter + 1;
                MyStepSet[StepCounter].ResultSize = 0;
                MyStepSet[StepCounter].SleepTime = 0;
                MyStepSet[StepCounter].ProcessFlag = 2;
            }
            // Step 9 waits for a 10-byte reply after a 15000 ms sleep and fails after 60 seconds;
            // a success jumps straight to Finished because its SuccessStep of 10 is never used.
            MyStepSet[9].ResultSize = 10;
            MyStepSet[9].SleepTime = 15000;
            MyStepSet[9].ProcessFlag = 2;
            MyStepSet[9].NeedTimeOut = true;
            MyStepSet[9].TimeOut = 60;
        }

        /// <summary>
        /// Builds the single-step noise poll; only an Interval of 1000 replaces the table, and
        /// other values leave any earlier table in place. MyWorkPoint and the step index are not
        /// reset here.
        /// </summary>
        public void Init(int Interval, int SpectrumType, float[] NoiseDataArray)
        {
            switch (Interval)
            {
                case 1000:
            MyStepSet = new SingleStep[1];
            MyStepSet[0].Command = Encoding.ASCII.GetBytes("IT\r\nBS8,37\r\n");
            MyStepSet[0].CurrStep = 0;
            MyStepSet[0].FailStep = 0;
            // SuccessStep 0 together with a nonzero ResultSize means GetCommand never advances, so
            // the same poll is repeated on every call and the machine never reaches Finished.
            MyStepSet[0].SuccessStep = 0;
            MyStepSet[0].ResultSize = 3;
            MyStepSet[0].SleepTime = 1000;
            MyStepSet[0].ProcessFlag = 1;
            MyStepSet[0].NeedTimeOut = false;
                    break;
                default:
                    break;
            }
            // Parsed values are written into this caller-owned array on every reply, so the caller
            // sees updates without a return value.
            MyNoiseDataArray = NoiseDataArray;
        }

        /// <summary>
        /// Builds the login-and-configure sequence: step 0 waits for a reply, and steps 1 to 4 are
        /// sent one after another without waiting.
        /// </summary>
        public void Init(string NetWork, string TimeWork, int SpectrumType)
        {
            MyWorkPoint = StateMachineState.Processing;
            MyCurrentStepIndex = 0;
            MyStepSet = new SingleStep[5];
            MyStepSet[0].Command = Encoding.ASCII.GetBytes("REMOTE_LOGIN_TO_NORSONIC_118\r\n");
            MyStepSet[0].CurrStep = 0;
            // If the login reply is rejected the index stays at 0, so the next GetCommand resends
            // the login; FailStep is not read.
            MyStepSet[0].FailStep = -1;
            MyStepSet[0].SuccessStep = 1;
            MyStepSet[0].ResultSize = 3;
            MyStepSet[0].SleepTime = 500;
            MyStepSet[0].ProcessFlag = 0;

            MyStepSet[1].Command = Encoding.ASCII.GetBytes("GA2\r\n");
            MyStepSet[1].CurrStep = 1;
            MyStepSet[1].FailStep = 0;
            MyStepSet[1].SuccessStep = 2;
            MyStepSet[1].ResultSize = 0;
            MyStepSet[1].SleepTime = 0;

            switch (TimeWork)
            {
                case "F":
                    MyStepSet[2].Command = Encoding.ASCII.GetBytes("TC1\r\n");
                    break;
                case "S":
                    MyStepSet[2].Command = Encoding.ASCII.GetBytes("TC2\r\n");
                    break;
                case "I":
                    MyStepSet[2].Command = Encoding.ASCII.GetBytes("TC3\r\n");
                    break;
                default:
                    MyStepSet[2].Command = Encoding.ASCII.GetBytes("TC1\r\n");
                    break;
            }
            MyStepSet[2].CurrStep = 2;
            MyStepSet[2].FailStep = 0;
            MyStepSet[2].SuccessStep = 3;
            MyStepSet[2].ResultSize = 0;
            MyStepSet[2].SleepTime = 0;

            MyStepSet[3].Command = Encoding.ASCII.GetBytes("SP\r\n");
            MyStepSet[3].CurrStep = 3;
            MyStepSet[3].FailStep = 0;
            MyStepSet[3].SuccessStep = 4;
            MyStepSet[3].ResultSize = 0;
            MyStepSet[3].SleepTime = 1000;

            switch (NetWork)
            {
                case "A":
                    MyStepSet[4].Command = Encoding.ASCII.GetBytes("XW2\r\n");
                    break;
                case "C":
                    MyStepSet[4].Command = Encoding.ASCII.GetBytes("XW1\r\n");
                    break;
                case "Z":
                    MyStepSet[4].Command = Encoding.ASCII.GetBytes("XW1\r\n");
                    break;
                default:
                    MyStepSet[4].Command = Encoding.ASCII.GetBytes("XW2\r\n");
                    break;
            }
            MyStepSet[4].CurrStep = 4;
            MyStepSet[4].FailStep = 0;
            MyStepSet[4].SuccessStep = 5;
            MyStepSet[4].ResultSize = 0;
            // SuccessStep 5 equals the table length, so the GetCommand that issues this step also
            // sets Finished.
            MyStepSet[4].SleepTime = 0;
        }

        /// <summary>
        /// Returns the current step's command and advances only when no reply is expected; steps
        /// that expect a reply stay current and get a fresh StartTime. After Finished it returns
        /// null, 0 and false.
        /// </summary>
        public void GetCommand(out Object Command, out int SleepTime, out bool HasReturn)
        {
            Command = null;
            SleepTime = 0;
            HasReturn = false;
            int CurrentStepIndex = MyCurrentStepIndex;

            if (MyWorkPoint != StateMachineState.Finished)
            {
                Command = MyStepSet[CurrentStepIndex].Command;
                SleepTime = MyStepSet[CurrentStepIndex].SleepTime;

                if (MyStepSet[CurrentStepIndex].ResultSize == 0)
                {
                    HasReturn = false;
                }
                else
                {
                    HasReturn = true;
                }

                if (MyStepSet[CurrentStepIndex].ResultSize == 0)
                {
                    MyCurrentStepIndex = MyStepSet[CurrentStepIndex].SuccessStep;
                }
                else
                {
                    MyStepSet[CurrentStepIndex].StartTime = DateTime.Now;
                }

                // Only GetCommand's own advance is checked here; an advance made in a reply parser
                // is caught on a later call.
                if (MyCurrentStepIndex == MyStepSet.Length)
                {
                    MyWorkPoint = StateMachineState.Finished;
                }
            }
        }

        /// <summary>
        /// Accepts the login reply only if it has exactly the step's ResultSize (3 bytes) and
        /// starts with 'E'; otherwise nothing changes.
        /// </summary>
        void ProcessNor118Login(byte[] CmdResult, int ResultSize)
        {
            if (ResultSize == MyStepSet[MyCurrentStepIndex].ResultSize && CmdResult[0] == Convert.ToByte('E'))
            {
                MyCurrentStepIndex = MyStepSet[MyCurrentStepIndex].SuccessStep;
            }
        }

        /// <summary>
        /// Example: reply "NOR118\r\n 45.3E\r\n 50.1E\r\n" loses its first 8 characters, becomes "
        /// 45.3E; 50.1E;", drops the trailing ';', splits, and after removing 'E' and trimming
        /// stores 45.3 and 50.1.
        /// </summary>
        void ProcessNor118NoiseData(byte[] CmdResult, int ResultSize)
        {
            int Counter = 0;
            string CmdResultString = "";
            string Header = "";
            CmdResultString = Encoding.ASCII.GetString(CmdResult, 0, ResultSize);
            // The header is read only from replies of at least 8 characters; shorter replies keep
            // an empty header and end up clearing the array.
            if (CmdResultString.Length >= 8)
            {
                Header = CmdResultString.Substring(0, 6);
            }
            if (Header == "NOR118")
            {
                CmdResultString = CmdResultString.Remove(0, 8);
            }
            CmdResultString = CmdResultString.Replace("\r\n", ";");
            CmdResultString = CmdResultString.Remove(CmdResultString.Length - 1, 1);
            // A 'U' anywhere in the data, or a missing header, zeroes every value instead of
            // parsing.
            if (CmdResultString.Contains("U") == false && Header == "NOR118")
            {
                string[] NoiseData = CmdResultString.Split(';');
                Array.Clear(MyNoiseDataArray, 0, MyNoiseDataArray.Length);
                // The loop runs over the caller's array length, one split field per element in
                // order.
                for (Counter = 0; Counter < MyNoiseDataArray.Length; Counter++)
                {
                    string NoiseStr = "";
                    NoiseStr = NoiseData[Counter].Replace('E', ' ').Trim();
                    MyNoiseDataArray[Counter] = Convert.ToSingle(NoiseStr);
                }
            }
            else
            {
                Array.Clear(MyNoiseDataArray, 0, MyNoiseDataArray.Length);
            }
        }

        /// <summary>
        /// Accepts the reset reply only at the expected size (10) with byte 0x1B first and 'l' at
        /// index 9, then records success and ends the machine; any other reply leaves it waiting
        /// for timeout.
        /// </summary>
        void ProcessNor118Reset(byte[] CmdResult, int ResultSize)
        {
            if (ResultSize == MyStepSet[MyCurrentStepIndex].ResultSize && CmdResult[0] == Convert.ToByte(0x1B) && CmdResult[9] == Convert.ToByte('l'))
            {
                MySLMResetResult.ResetEndTime = DateTime.Now;
                MySLMResetResult.HasResult = true;
                MySLMResetResult.ResetStatus = SLMResetState.SLMResetStatus.Succeed;
                MyWorkPoint = StateMachineState.Finished;
            }
        }

        /// <summary>
        /// Uses the step left current by the last GetCommand, which is why GetCommand must come
        /// first.
        /// </summary>
        public void ProcessCommandResult(byte[] CmdResult, int ResultSize)
        {
            int CurrentStepIndex = 0;
            CurrentStepIndex = MyCurrentStepIndex;
            switch (MyStepSet[CurrentStepIndex].ProcessFlag)
            {
                case 0:
                    ProcessNor118Login(CmdResult, ResultSize);
                    break;
                case 1:
                    ProcessNor118NoiseData(CmdResult, ResultSize);
                    break;
                case 2:
                    ProcessNor118Reset(CmdResult, ResultSize);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Applies only while Processing and only to steps with NeedTimeOut. Elapsed seconds are
        /// rounded before comparing, so with TimeOut 60, 60.4 s rounds to 60 and passes, while 60.6
        /// s rounds to 61 and times out.
        /// </summary>
        public bool CheckTimeOut()
        {
            int CurrentStepIndex = MyCurrentStepIndex;
            if (MyWorkPoint == StateMachineState.Processing)
            {
                if (MyStepSet[CurrentStepIndex].NeedTimeOut)
                {
                    TimeSpan CurrentSpan = DateTime.Now - MyStepSet[CurrentStepIndex].StartTime;
                    if (Convert.ToInt32(CurrentSpan.TotalSeconds) > MyStepSet[CurrentStepIndex].TimeOut)
                    {
                        // With no reset state attached, true is still returned but the state stays
                        // Processing.
                        if (MySLMResetResult != null)
                        {
                            MySLMResetResult.HasResult = false;
                            MySLMResetResult.FailReason = SLMResetState.SLMResetFailReason.TimeOut;
                            MySLMResetResult.ResetEndTime = DateTime.Now;
                            MySLMResetResult.ResetStatus = SLMResetState.SLMResetStatus.Failed;
                            MyWorkPoint = StateMachineState.Finished;
                        }
                        return true;
                    }
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        public void Dispose()
        {
        }
    }
}
