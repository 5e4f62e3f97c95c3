namespace Fertigungssoftware { class fPasswordEntry {} class fDisayblePasswordActive {} class fProgressBar {} class fDynamicPressure {} class fPasswordChange {} }
