/*
 * Routes a notify event from the CH341 layer to the registered device object and then to the form
 * that shows its status. Also defines an event class that passes a string to its subscribers.
 */
using System;
using System.Windows.Forms;

namespace AVRCH341A
{
    public static class StaticObject
    {
        static CH341Interface ch341Device = null;
        static ProgrammerForm prgForm = null;
        public static Byte[] iDeviceID = null;
        /// <summary>
        /// The delegate is stored in a static field, so it stays reachable for as long as the class
        /// is loaded.
        /// </summary>
        public static mPCH341_NOTIFY_ROUTINE myCallBack = new mPCH341_NOTIFY_ROUTINE(NotifyRoutine);
        
        public static void AssignInvoker(CH341Interface _ch341Device, ProgrammerForm _prgForm)
        {
            ch341Device = _ch341Device;
            prgForm     = _prgForm;
        }
        
        /// <summary>
        /// Forwards to whichever targets AssignInvoker has set, the device first and then the form,
        /// and returns true in every case.
        /// </summary>
        public static bool NotifyRoutine( UInt32 iEventStatus )
        {
            if( ch341Device != null )
            {
                ch341Device.NotifyRoutine( iEventStatus );
            }
            if( prgForm != null )
            {
                prgForm.UpdateStatus();
            }
            
            return true;
        }
                
    }

    //----------------------------------------------Event Class Sample---------------------------------------------------
    public class HasEvent
    {
        public event EventHandler SampleEvent;
        
        /// <summary>
        /// Does nothing when there are no subscribers; otherwise the string reaches each handler
        /// inside MyEventArgs.
        /// </summary>
        public void DemoEvent(Object obj, String val)
        {
            if (SampleEvent != null)
            {
                SampleEvent(obj, new MyEventArgs(val));
            }
        }
    }
    
    public class MyEventArgs : EventArgs
    {
        private String msg;
        
        public MyEventArgs(String messageData)
        {
            msg = messageData;
        }
        
        public String Message
        {
            set { msg = value; }
            get { return msg; }
        }
    }
    //------------------------------------------------------------------------------------------------------------------
}
