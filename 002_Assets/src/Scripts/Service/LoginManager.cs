/*
 * Drives the login screen. Start initializes Unity Services, wires the login and create-account
 * buttons and subscribes to sign-in events. Signing in uses a username and password, and errors
 * are reported in feedbackText. The create-account button builds a sign-up form at runtime by
 * cloning the login fields, buttons and feedback text under formContainer, and hides the login
 * rows until Back destroys the clones again. isSignUpFormVisible, signUpFields and dynamicObjects
 * carry state between these steps, and SignUp reads its inputs by key from the fields
 * ShowSignUpForm created. A sign-up checks every field locally, creates the account, saves the
 * profile to Cloud Save and moves the app on; on any failure it signs the player out.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using Unity.Services.Core;
using Unity.Services.Authentication;
using Unity.Services.CloudSave;
using System.Text.RegularExpressions;
using System.Globalization;
using Unity.Services.Analytics;

public class LoginManager : MonoBehaviour
{
    [Header("UI References")]
    public TMP_InputField usernameField;        // login username

    public TMP_InputField passwordField;        // login password

    public Button loginButton;

    public Button createAccountButton;

    public TMP_Text feedbackText;

    /// <summary>
    /// Objects switched off while the sign-up form is shown and switched back on by HideSignUpForm;
    /// every entry must be non-null, since both loops call SetActive on each item.
    /// </summary>
    public List<GameObject> GameObjectsToHideForAccountCreation;

    [Header("Form Container")]
    [Tooltip("Parent object under which dynamic sign-up fields will be instantiated")]
    public Transform formContainer;

    // dynamic form references
    private Dictionary<string, TMP_InputField> signUpFields = new Dictionary<string, TMP_InputField>();
    private Button signUpButton;
    private TMP_Text signUpFeedbackText;
    private Button backButton;
    /// <summary>
    /// Every object cloned by ShowSignUpForm is kept here so that HideSignUpForm, or a later
    /// ShowSignUpForm, can destroy them all; signUpFields points into these same clones and is
    /// cleared alongside.
    /// </summary>
    private List<GameObject> dynamicObjects = new List<GameObject>();

    /// <summary>
    /// True while the sign-up form is up; ShowSignUpForm returns early when it is set, so the form
    /// is not built twice, and SignIn ignores calls in the meantime.
    /// </summary>
    private bool isSignUpFormVisible;

    /// <summary>
    /// Set only after a sign-in or sign-up call completes without throwing; being static, other
    /// classes can read it without a reference to this component.
    /// </summary>
    public static string signedInUsername;

    async void Start()
    {
        Debug.Log("LoginManager: Start() called");

        // Missing references stop Start before services are initialized, so no button gets a
        // listener and the screen stays inert.
        if (usernameField == null || passwordField == null ||
            loginButton == null || createAccountButton == null ||
            feedbackText == null)
        {
            Debug.LogError("LoginManager: One or more UI references are not assigned in the inspector.");
            return;
        }

        if (formContainer == null)
        {
            Debug.LogError("LoginManager: formContainer is not assigned in the inspector.");
            return;
        }

        feedbackText.text = "Initializing...";

        try
        {
            // Ensure services are initialized once
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                await UnityServices.InitializeAsync();
                Debug.Log("LoginManager: UnityServices initialized");
            }
            else
            {
                Debug.Log("LoginManager: UnityServices already initialized");
            }

            feedbackText.text = "Sign in.";

            // wire up UI buttons
            loginButton.onClick.RemoveAllListeners();
            loginButton.onClick.AddListener(SignIn);
            // Each button's runtime listeners are cleared before adding, so each ends up with one
            // handler from this script.
            createAccountButton.onClick.RemoveAllListeners();
            createAccountButton.onClick.AddListener(ShowSignUpForm);
            Debug.Log("LoginManager: Button listeners wired");

            // subscribe to authentication events
            AuthenticationService.Instance.SignedIn += OnSignedIn;
            // These subscriptions sit inside the try, so a failure here is reported in
            // feedbackText like an initialization error.
            AuthenticationService.Instance.SignInFailed += OnSignInFailed;
        }
        catch (System.Exception e)
        {
            feedbackText.text = "Initialization failed: " + e.Message;
            Debug.LogError("LoginManager: Initialization exception: " + e);
        }
    }

    /// <summary>
    /// Login button handler: it trims the username but not the password, rejects empty input, then
    /// awaits the username/password sign-in; as async void, its errors are handled by the catch
    /// blocks below and not by any caller.
    /// </summary>
    public async void SignIn()
    {
        Debug.Log("LoginManager: SignIn() called");
        if (isSignUpFormVisible) return;

        string username = usernameField.text.Trim();
        string password = passwordField.text;
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            feedbackText.text = "Please enter both email and password.";
            return;
        }

        feedbackText.text = "Signing in...";

        try
        {
            await AuthenticationService.Instance.SignInWithUsernamePasswordAsync(username, password);
            // Reached only when the await did not throw; the message below shows the service's
            // PlayerId and not the typed name.
            signedInUsername = username;

            if (AuthenticationService.Instance.IsSignedIn)
            {
                feedbackText.text = "Signed in as: " + AuthenticationService.Instance.PlayerId;
            }
        }
        catch (AuthenticationException e)
        {
            // Two known codes get fixed messages; any other authentication error shows the
            // exception text as is.
            int code = e.ErrorCode;

            if (code == AuthenticationErrorCodes.InvalidParameters)
            {
                feedbackText.text = "Email or password format is invalid.";
            }
            else if (code == AuthenticationErrorCodes.ClientInvalidUserState)
            {
                feedbackText.text = "Cannot sign in right now; try again later.";
            }
            else
            {
                // Fallback: show exception message
                feedbackText.text = e.Message;
            }
        }
        catch (RequestFailedException e)
        {
            // Fallback: show exception message for any other RFE
            feedbackText.text = e.Message;
        }
        catch (System.Exception)
        {
            // Catch any other unexpected errors
        }
    }

    private string ShortenErrorMessageSafely(string errorMessage)
    {
        if (!errorMessage.Contains(":"))
        {
            return errorMessage;
        }
        string[] parts = errorMessage.Split(new[] { ':' }, 2);
        if (parts.Length > 1)
        {
            string right = parts[1].Trim();
            if (right.Contains("."))
            {
                right = right.Split(new[] { '.' }, 2)[0];
            }
            else
            {
                return right;
            }
        }
        else
        {
            return errorMessage;
        }
        return errorMessage;
    }

    // === Sign Up Form Logic === //
    private void ShowSignUpForm()
    {
        // These objects are hidden before the visibility check, so they go off even on a repeated
        // call while the form is already up.
        foreach(GameObject go in GameObjectsToHideForAccountCreation)
        {
            go.SetActive(false);
        }
        Debug.Log("LoginManager: ShowSignUpForm() called");
        if (isSignUpFormVisible) return;
        isSignUpFormVisible = true;

        // clear previous dynamic UI
        dynamicObjects.ForEach(go => Destroy(go));
        dynamicObjects.Clear();
        signUpFields.Clear();

        // define fields: (key, contentType, placeholder)
        var fields = new List<(string, TMP_InputField.ContentType, string)>
        {
            ("Username",         TMP_InputField.ContentType.Standard,    "Username"),
            ("FirstName",        TMP_InputField.ContentType.Name,        "First Name"),
            ("LastName",         TMP_InputField.ContentType.Name,        "Last Name"),
            ("DateOfBirth",      TMP_InputField.ContentType.Standard,    "MM/DD/YYYY"),
            ("Email",            TMP_InputField.ContentType.EmailAddress,"Email"),
            ("Phone",            TMP_InputField.ContentType.IntegerNumber,"Phone (10-15 digits)"),
            ("Password",         TMP_InputField.ContentType.Password,    "Password"),
            ("ConfirmPassword",  TMP_InputField.ContentType.Password,    "Confirm Password")
        };

        // Each tuple becomes one cloned input; its key is the name SignUp later uses to look the
        // field up, so renaming a key here means changing SignUp too.
        foreach (var (key, type, placeholder) in fields)
        {
            // Keys containing "Password" (Password, ConfirmPassword) clone the login password
            // field and all others clone the username field, so each clone starts with that
            // template's look and settings.
            var source = key.Contains("Password") ? passwordField.gameObject : usernameField.gameObject;
            var fieldGO = Instantiate(source, formContainer);
            fieldGO.name = key + "Field";
            // SetActive(true) keeps the clone visible even when the template is inactive; the
            // templates themselves are hidden only after all clones exist.
            fieldGO.SetActive(true);
            dynamicObjects.Add(fieldGO);

            var input = fieldGO.GetComponent<TMP_InputField>();

            // special DOB handling
            if (key == "DateOfBirth")
            {
                var dobInput = input;
                // Only digits may be typed; the slashes come from the listener below, and the
                // limit of 10 fits MM/DD/YYYY exactly.
                dobInput.contentType = TMP_InputField.ContentType.Custom;
                dobInput.characterLimit = 10;
                dobInput.onValidateInput = (text, charIndex, addedChar) =>
                    char.IsDigit(addedChar) ? addedChar : '\0';

                // These are captured by the listener to tell typing from deleting between calls;
                // each build of the form gets fresh counters.
                int lastDigitCount = 0;
                int lastTextLength = 0;
                // Rebuilds the text from at most 8 digits. Typing 1 then 2 gives "12", which
                // becomes "12/"; typing 2, 5, 1 more yields the digits 12251 and "12/25/1".
                // Backspace on "12/" leaves "12", a shorter text, so isDeletion holds, dcount is 2
                // and no slash is added, which lets the user delete past the separator. The second
                // slash depends only on having more than 4 digits.
                dobInput.onValueChanged.AddListener(val =>
                {
                    // strip non-digits
                    string digits = Regex.Replace(val, @"\D", "");
                    if (digits.Length > 8) digits = digits.Substring(0, 8);

                    int dcount = digits.Length;
                    bool isDeletion = dcount < lastDigitCount || val.Length < lastTextLength;
                    lastDigitCount = dcount;
                    lastTextLength = val.Length;

                    var sb = new System.Text.StringBuilder(digits);

                    if ((!isDeletion && dcount >= 2) || dcount > 2)
                        sb.Insert(2, "/");

                    if ((!isDeletion && dcount > 4) || dcount > 4)
                        sb.Insert(5, "/");

                    string formatted = sb.ToString();
                    // Assigning text can raise onValueChanged again; that rerun formats to the
                    // same string, so this check ends the cycle. The caret is moved to the end
                    // because the inserted slashes shift it.
                    if (formatted != val)
                    {
                        dobInput.text = formatted;
                        dobInput.caretPosition = formatted.Length;
                    }
                });
            }
            // Clones inherit whatever text the template held, so each one is emptied before its
            // placeholder is set.
            input.text = string.Empty;
            input.contentType = type;
            input.placeholder.GetComponent<TMP_Text>().text = placeholder;
            signUpFields[key] = input;
        }

        // Sign Up button
        var suGO = Instantiate(createAccountButton.gameObject, formContainer);
        suGO.name = "SignUpButton";
        suGO.SetActive(true);
        dynamicObjects.Add(suGO);
        // Sign Up and Back are both clones of the create-account button with relabeled text, so
        // they share its look.
        signUpButton = suGO.GetComponent<Button>();
        signUpButton.GetComponentInChildren<TMP_Text>().text = "Sign Up";
        signUpButton.onClick.RemoveAllListeners();
        signUpButton.onClick.AddListener(SignUp);

        // Back button
        var bkGO = Instantiate(createAccountButton.gameObject, formContainer);
        bkGO.name = "BackButton";
        bkGO.SetActive(true);
        dynamicObjects.Add(bkGO);
        backButton = bkGO.GetComponent<Button>();
        backButton.GetComponentInChildren<TMP_Text>().text = "Back";
        backButton.onClick.RemoveAllListeners();
        backButton.onClick.AddListener(HideSignUpForm);

        // Sign Up feedback text
        
        var fbGO = Instantiate(feedbackText.gameObject, formContainer);
        fbGO.name = "SignUpFeedbackText";
        fbGO.SetActive(true);
        dynamicObjects.Add(fbGO);
        // A separate feedback text is cloned because the original feedbackText is hidden below
        // with the rest of the login rows; SignUp writes only to this clone.
        signUpFeedbackText = fbGO.GetComponent<TMP_Text>();
        signUpFeedbackText.text = string.Empty;

        Debug.Log("LoginManager: Sign-up form created");

        // hide login rows
        usernameField.gameObject.SetActive(false);
        passwordField.gameObject.SetActive(false);
        loginButton.gameObject.SetActive(false);
        createAccountButton.gameObject.SetActive(false);
        feedbackText.gameObject.SetActive(false);
    }

    /// <summary>
    /// Undoes ShowSignUpForm: it restores the listed objects and login rows, resets the login
    /// prompt and destroys every clone, after which signUpFields is empty until the form is shown
    /// again.
    /// </summary>
    private void HideSignUpForm()
    {
        foreach (GameObject go in GameObjectsToHideForAccountCreation)
        {
            go.SetActive(true);
        }
        feedbackText.text = "Sign in.";
        Debug.Log("LoginManager: HideSignUpForm() called");
        // destroy dynamic UI
        dynamicObjects.ForEach(go => Destroy(go));
        dynamicObjects.Clear();
        signUpFields.Clear();

        isSignUpFormVisible = false;

        // restore login rows
        usernameField.gameObject.SetActive(true);
        passwordField.gameObject.SetActive(true);
        loginButton.gameObject.SetActive(true);
        createAccountButton.gameObject.SetActive(true);
        feedbackText.gameObject.SetActive(true);
    }

    public async void SignUp()
    {
        Debug.Log("LoginManager: SignUp() called");
        // signUpFeedbackText and signUpFields exist only after ShowSignUpForm has built the form,
        // which is also the only place the Sign Up button is wired to this method.
        signUpFeedbackText.text = string.Empty;

        // gather inputs
        string username = signUpFields["Username"].text.Trim();
        string firstName = signUpFields["FirstName"].text.Trim();
        string lastName = signUpFields["LastName"].text.Trim();
        string dob = signUpFields["DateOfBirth"].text.Trim();
        string email = signUpFields["Email"].text.Trim();
        string phone = signUpFields["Phone"].text.Trim();
        string password = signUpFields["Password"].text;
        string confirm = signUpFields["ConfirmPassword"].text;

        // Validate username: 3–20 chars, alphanumeric + . _ - (no spaces)
        if (username.Length < 3 ||
            username.Length > 20 ||
            !Regex.IsMatch(username, @"^[A-Za-z0-9._-]+$"))
        {
            // For example, "ab" fails on length and "john doe" fails on the space, while
            // "john_doe.1" passes.
            signUpFeedbackText.text = "Username must be 3-20 chars, no spaces.";
            return;
        }

        // Validate first/last name not empty
        if (string.IsNullOrEmpty(firstName) || string.IsNullOrEmpty(lastName))
        {
            signUpFeedbackText.text = "Enter both first and last name.";
            return;
        }

        // Validate DOB format
        if (!Regex.IsMatch(dob, @"^(0[1-9]|1[0-2])/([0-2][0-9]|3[01])/[0-9]{4}$") ||
            !System.DateTime.TryParseExact(dob, "MM/dd/yyyy",
                     CultureInfo.InvariantCulture,
                     DateTimeStyles.None,
                     out _))
        {
            // The pattern checks the shape and a month of 01-12 but allows day 00 or 31 in any
            // month; TryParseExact then rejects impossible dates, so "02/30/2024" and "02/29/2023"
            // fail while "02/29/2024" passes.
            signUpFeedbackText.text = "Date must be in MM/DD/YYYY.";
            return;
        }

        // Validate email format
        if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            signUpFeedbackText.text = "Invalid email format.";
            return;
        }

        // Validate phone format
        if (!Regex.IsMatch(phone, @"^\d{10,15}$"))
        {
            // Digits only, so "+15551234567" or a number with spaces or dashes fails.
            signUpFeedbackText.text = "Phone must be 10-15 digits.";
            return;
        }

        // Validate password match
        if (password != confirm)
        {
            // Matching is checked before strength, so a mismatch is reported even for a weak
            // password.
            signUpFeedbackText.text = "Passwords do not match.";
            return;
        }
        // Validate password strength
        if (password.Length < 8 ||
            !Regex.IsMatch(password, @"[A-Z]") ||
            !Regex.IsMatch(password, @"[a-z]") ||
            !Regex.IsMatch(password, @"\d"))
        {
            // "Password1" passes (9 chars, upper, lower, digit); "password1" fails for lacking an
            // uppercase letter. Symbols are neither required nor rejected.
            signUpFeedbackText.text =
                "Password needs uppercase, lowercase, number, min 8 chars.";
            return;
        }

        signUpFeedbackText.text = "Creating account...";
        try
        {
            // Perform sign-up
            await AuthenticationService.Instance.SignUpWithUsernamePasswordAsync(username, password);
            // Sign-up also signs the player in; the name is recorded before the profile save, so
            // it stays set even if the save below throws.
            signedInUsername = username;

            // Prepare profile data
            var profileData = new Dictionary<string, object>
            {
                { "username", username },
                { "firstName", firstName },
                { "lastName", lastName },
                { "dateOfBirth", dob },
                { "email", email },
                { "phone", phone }
            };

            // Save profile
            await CloudSaveService.Instance.Data.Player.SaveAsync(profileData);

            // Each profile value is stored under its own key in the player's Cloud Save data; the
            // screen moves on only after that save completes.
            signUpFeedbackText.text = "Account created & signed in!";
            Debug.Log("LoginManager: SignUp successful for " + username);
            Singleton<AppManager>.Instance.appStateMachine.currentHomePanel.AnimateForward();
            Singleton<UIManager>.Instance.MyScents.gameObject.SetActive(true);
        }
        catch (System.Exception e)
        {
            signUpFeedbackText.text = "Error: " + e.Message;
            Debug.LogWarning("LoginManager: SignUp exception: " + e);
            // Any failure, whether from sign-up or from the save, signs the player out and clears
            // cached credentials; an account created before a failed save is not removed here.
            AuthenticationService.Instance.SignOut(true);
        }
    }

    /// <summary>
    /// Only logs; the success message is set by SignIn itself.
    /// </summary>
    private void OnSignedIn()
    {
        Debug.Log("LoginManager: OnSignedIn event fired");
    }

    private void OnSignInFailed(RequestFailedException err)
    {
        Debug.LogWarning("LoginManager: OnSignInFailed event fired: " + err.Message);
        // Shows a shortened form of the service message, then signs out with credentials cleared,
        // so a failed attempt leaves no cached session.
        feedbackText.text = GetSimpleMessage(err.Message);
        AuthenticationService.Instance.SignOut(true);
    }

    /// <summary>
    /// Extracts the text after the colon, and truncates at the first period.
    /// E.g. "Code: Something. Idk" -> "Something"
    /// </summary>
    private string GetSimpleMessage(string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(errorMessage))
            return errorMessage;

        // Example: "Error: bad input" has no period and yields "bad input"; a colon as the last
        // character, as in "Error:", keeps the whole trimmed text.
        int colonIndex = errorMessage.IndexOf(':');
        string after = (colonIndex >= 0 && colonIndex < errorMessage.Length - 1)
                        ? errorMessage.Substring(colonIndex + 1).Trim()
                        : errorMessage.Trim();

        int periodIndex = after.IndexOf('.');
        // periodIndex > 0 leaves text that starts with a period untouched, and text with no period
        // is returned whole.
        if (periodIndex > 0)
        {
            after = after.Substring(0, periodIndex).Trim();
        }

        return after;
    }
}
