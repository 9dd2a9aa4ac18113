using System.IO.Ports;
using System.Text;
using HWModules;
using SWModules;

namespace CPF {
    /// <summary>
    /// The float program's start: the board, the saved state and the mission settings, the
    /// engineering log, then the factory console on the Bluetooth link (COM4), polled by the main
    /// loop, which also drains the message queue and feeds the watchdog.
    /// </summary>
    public class Program {
        public static void Main() {
            MotherBoard board = MotherBoard.Instance;
            ConfigurationMemory.Load();
            MissionConfig.LoadConfig(@"\SD\cpf.xml");
            EngrLogger.init(new StringBuilder(SV.CurrentState.ToString()));

            FactoryConsole console = new FactoryConsole(new SerialPort("COM4", 115200, Parity.None, 8, StopBits.One));
            EngrLogger.SendConsoleLine += console.SendLine;
            console.welcomeMessage();
            console.printPrompt();

            while (true) {
                console.readUntilLN();
                MessageQueue.Instance.processQ();
                WatchDog.setLastCycleTime();
                System.Threading.Thread.Sleep(10);
            }
        }
    }
}
