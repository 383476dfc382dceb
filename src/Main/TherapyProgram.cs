/*
 * Plain data: a program's id, patientId and name.
 */
namespace Main
{
    public class TherapyProgram
    {
        public string id;
        public string patientId;
        public string name;
    }
}
