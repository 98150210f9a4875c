/*
 * Runs a Modbus slave inside a WPF window and keeps some of its values changing so connected
 * clients have something to watch. The constructor creates the slave, routes its log entries to
 * the console, adds a TCP listener on port 502 and starts a two-second DispatcherTimer. Each tick
 * flips coil 22 and writes a random number to holding register 40. The reset button clears coil 1.
 * Closing by button or by the window disposes the shared slave field once and sets it to null,
 * which the other handlers check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using PLCcomShared;
using PLCcomModbus.Core;
using PLCcomModbus.Slave;

namespace ModbusSlaveMonitor
{
    /// <summary>
    /// Interaction logic for mainform.xaml
    /// </summary>
    public sealed partial class ModbusSlaveWindow : Window
    {
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so OnTimerTick and the button handlers never
        /// use slave at the same time.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer refreshTimer;
        private ModbusSlave slave;
        /// <summary>
        /// Last value written to coil 22. It starts false, so the first tick writes true.
        /// </summary>
        bool runtimeinfo;
        public ModbusSlaveWindow()
        {
            InitializeComponent();

            refreshTimer = new System.Windows.Threading.DispatcherTimer();
            refreshTimer.Tick += OnTimerTick;
            refreshTimer.Interval = new TimeSpan(0, 0, 2);

            // On any exception the error is shown and the window still opens. If CreateSlave
            // threw, slave stays null, and the handlers that check for null do nothing.
            try
            {
                slave = CreateSlave();
                slave.OnIncomingLogEntry += Slave_OnIncomingLogEntry;

                slave.AddOrReplaceListener_TCP("0.0.0.0", 502);

                refreshTimer.Start();

                slave.SetValue(0, eModbusRegion.eCoils, false);
                BusyIndicator.IsIndeterminate = true;

            }
            catch (Exception f)
            {
                MessageBox.Show("The Modbus slave could not start: " + f.Message, Title);
            }
        }

        //here we initialize our modbus server

        #region server stuff
        private ModbusSlave CreateSlave()
        {
         
            return new ModbusSlave("tcp://0.0.0.0:502", "rtu://192.168.0.6:502", 1);


        }

        void OnTimerTick(Object sender, EventArgs e)
        {


            // Alternates coil 22 on each tick (true, false, true and so on), so its value changes
            // every two seconds.
            if (runtimeinfo == true)
            {
                slave.SetValue(22, eModbusRegion.eCoils,false);
          
                runtimeinfo = false;

            }
            else
            {
                slave.SetValue(22, eModbusRegion.eCoils, true);

                runtimeinfo = true;

            }

            Random rnd = new Random();

            // Next(0,3000) returns 0 to 2999, which is inside the UInt16 range, so the conversion
            // cannot overflow.
            slave.SetValue(40, eModbusRegion.hRegisters, System.Convert.ToUInt16(rnd.Next(0,3000)));
                      
        }

        /// <summary>
        /// will be invoked from the server, in case the server is terminated
        /// </summary>
        public void DetachSlave(ModbusSlave modbusSlave)
        {
            Console.WriteLine("Store Disposed - deregister handles"); // just in case, to see anything...

            // The listeners are copied into a new list first, so RemoveListener does not change
            // the collection being enumerated.
            foreach (var l in new List<PLCcomModbus.DataAdapter.ModbusListener>(modbusSlave.Listener.Values))
            {
                modbusSlave.RemoveListener(l.Name);
            }
            
            modbusSlave.OnIncomingLogEntry -= Slave_OnIncomingLogEntry;
            modbusSlave.Listener.Clear();
            modbusSlave.Dispose();
        }

        private void ResetCoilButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (slave != null)
                {
                    slave.SetValue(1, eModbusRegion.eCoils, false);
                }


            }
            catch (Exception ex)
            {
                MessageBox.Show("Coil 1 could not be reset: " + ex.Message, Title);
            }
        }

        void Slave_OnIncomingLogEntry(LogEntry[] log)
        {
            foreach (LogEntry entry in log)
            {
                Console.WriteLine(entry);
            }
        }
        #endregion

        // gets executed when the close button is clicked
        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Close() below raises Window_Closing. Setting slave to null here makes that handler
            // skip a second Dispose.
            if (slave != null)
            {
                slave.Dispose();
                slave = null;
            }

            this.Close();
        }

        // in case we quit 
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

            // Covers closing from the title bar, where CloseButton_Click never ran.
            if (slave != null)
            {
                slave.Dispose();
                slave = null;
            }
        }
        
    }
}
