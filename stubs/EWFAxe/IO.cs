// Stand-in for the EWFAxe COM type library's interface IO, with the members the project calls.
// There is no COM under Mono, so nothing here creates the control.
namespace EWFAxe
{
    public interface IO
    {
        int ProcessID { get; }

        void PerformSetup();

        string GetFormStatus(ref string formName);

        void CleanUp();
    }
}
