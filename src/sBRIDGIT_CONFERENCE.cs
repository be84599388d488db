namespace PelmeTor
{
    /// <summary>
    /// The conference record that the public calls hand back, one a meeting. Times are OLE
    /// Automation dates.
    /// </summary>
    public struct sBRIDGIT_CONFERENCE
    {
        public string csMeetingMessageID;
        public string csAppointmentMessageID;
        public int iAppointmentType;
        public double dtConferenceStartDate;
        public double dtConferenceEndDate;
        public string csConferenceName;
        public string csConferencePassword;

        public void Reset()
        {
            csMeetingMessageID = "";
            csAppointmentMessageID = "";
            iAppointmentType = 0;
            dtConferenceStartDate = 0;
            dtConferenceEndDate = 0;
            csConferenceName = "";
            csConferencePassword = "";
        }
    }
}
