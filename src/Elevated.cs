/*
 * Provides the elevated setup window for a separate machine-level agent service, a panel for
 * choosing a personal access password and file-transfer rights, and a routine that moves an idle
 * desktop installation aside so its binaries can be reinstalled with rollback on failure.
 * MachineSetup.Run relaunches itself through UAC when not elevated; otherwise it builds a WPF
 * window whose buttons share one MachineServiceLayout for every path they touch. Each button
 * handler runs through Action, which turns a fixed set of I/O, security and parsing exceptions
 * into a short status code. PreservedInstallation.ReplaceIdle checks identity, update state and
 * tree shape, briefly opens the coordination locks, then moves the root and calls the supplied
 * installer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows;
using RemoteControl.Shared;
using RemoteControl.Updates;
using WpfMessageBox = System.Windows.MessageBox;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfClipboard = System.Windows.Clipboard;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfPasswordBox = System.Windows.Controls.PasswordBox;

namespace RemoteControl.Setup;

internal static class MachineSetup
{
    /// <summary>
    /// Returns a process exit code: when not an administrator, the exit code of an elevated copy of
    /// this executable, or 1 if no process object comes back; otherwise 0 once the setup window has
    /// been closed.
    /// </summary>
    public static int Run(UpdateTrust trust)
    {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            var info = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            // Only the --machine-setup switch is passed to the elevated copy; none of the current
            // process's other arguments are forwarded.
            info.ArgumentList.Add("--machine-setup");
            using var process = Process.Start(info);
            process?.WaitForExit();
            return process?.ExitCode ?? 1;
        }
        // The layout is resolved once and captured by every handler below, so install, policy,
        // revoke and removal all act on the same Root, IdentityPath, PolicyPath, EnrollmentPath
        // and service Plan.
        var layout = MachineServiceLayout.Current(trust);
        var app = new Application();
        var window = new Window
        {
            Title = "DorlaDex — отдельный машинный Agent",
            Width = 650,
            Height = 710,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        var panel = new WpfStackPanel { Margin = new System.Windows.Thickness(24) };
        window.Content = new System.Windows.Controls.ScrollViewer { Content = panel };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Машинный Agent — отдельная регистрация",
            FontSize = 22
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Не заменяет существующий Agent. Доступ без пользователя выключен, пока администратор Windows явно не задаст локальную политику и администратор организации не выдаст отдельный срочный допуск. Экран UAC, разблокировка уже вошедшего пользователя и Ctrl+Alt+Del не поддерживаются.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 12, 0, 12)
        });
        // Starts out showing the install root and is later overwritten with each handler's result
        // or with the error code set by Action.
        var status = new System.Windows.Controls.TextBlock
        {
            Text = layout.Root,
            TextWrapping = System.Windows.TextWrapping.Wrap
        };
        panel.Children.Add(status);
        var server = Field(panel, "HTTPS-адрес сервера", "https://api.dorladex.example/");
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Одноразовое приглашение нового устройства (не пароль Operator)"
        });
        var invitation = new System.Windows.Controls.PasswordBox
        {
            MaxLength = 43,
            Margin = new System.Windows.Thickness(0, 4, 0, 10)
        };
        panel.Children.Add(invitation);
        // Installs the service in a fixed order: check enrollment, refuse an existing service,
        // install binaries if needed, validate and lock down the root, secure or stage the
        // identity, and enable the service only as the last step.
        Action(panel, "Установить и зарегистрировать отдельную службу…", status, delegate
        {
            // The enrollment is given an expiry ten minutes after it is created.
            var enrollment = new MachineEnrollment(
                server.Text.Trim(), invitation.Password,
                DateTimeOffset.UtcNow.AddMinutes(10));
            // An existing identity file counts as a prior registration; in that case the
            // invitation is not needed and its validity is never checked.
            bool registered = File.Exists(layout.IdentityPath);
            if (!registered && !enrollment.Valid(DateTimeOffset.UtcNow))
                throw new InvalidDataException("MACHINE_ENROLLMENT");
            // A service that is already installed must first be removed with the removal button
            // before this handler can succeed.
            if (DesktopServiceInstallation.Installed(layout.Plan))
                throw new InvalidOperationException("SERVICE_ALREADY_INSTALLED");
            // Binaries are installed only when the root is absent. An existing root is reused, but
            // like a new one it is validated and its ACLs tightened before the service runs from it.
            if (!Directory.Exists(layout.Root))
            {
                // Test builds and normal builds get different update settings; both configurations
                // point at the same identity path.
                var install = trust.TestBuild
                    ? new InstallationConfig(
                        layout.IdentityPath, "https://updates.dorladex.example/test/",
                        "", 60000, null, false, true)
                    : new InstallationConfig(
                        layout.IdentityPath, null, null, 500, null, false, true);
                Program.InstallEmbedded(layout.Root, install, trust, false);
            }
            layout.ValidateRoot(layout.Root);
            MachineServiceSecurity.ProtectTree(layout.Root);
            // A prior registration only has its identity file checked for private access, while a
            // new one has the enrollment staged for the service to complete.
            if (registered)
                MachineServiceSecurity.RequirePrivateFile(layout.IdentityPath);
            else
                MachineEnrollment.Stage(layout, enrollment);
            // The invitation is cleared only after staging succeeds; if an earlier step throws, it
            // stays in the box so the administrator can retry.
            invitation.Clear();
            DesktopServiceInstallation.Enable(
                layout.Plan, Program.ReadEmbeddedService(trust), false);
            status.Text = "Служба включена. Регистрация выполняется отдельно от доступа. " +
                          "Дождитесь heartbeat, затем задайте политику только для нового DeviceId.";
        });
        var member = Field(panel, "OrganizationMemberId оператора для отдельного разрешения");
        var minutes = Field(panel, "Срок локального разрешения, минут (1–1440)", "60");
        var beforeLogin = new System.Windows.Controls.CheckBox
        {
            Content = "Я явно разрешаю доступ к экрану входа до login",
            Margin = new System.Windows.Thickness(0, 8, 0, 8)
        };
        panel.Children.Add(beforeLogin);
        // Writes a time-limited local policy for the registered device. Example: a valid member
        // GUID and "90" give a policy expiring 90 minutes from now; "0", "1441", non-numeric text,
        // an unparsable GUID or Guid.Empty all throw MACHINE_POLICY_INPUT before the identity file
        // is read.
        Action(panel, "Разрешить ограниченный доступ без пользователя…", status, delegate
        {
            layout.ValidateRoot(layout.Root);
            MachineServiceSecurity.RequirePrivateFile(layout.IdentityPath);
            if (!Guid.TryParse(member.Text.Trim(), out var memberId) ||
                memberId == Guid.Empty ||
                !int.TryParse(minutes.Text, out var value) ||
                value is < 1 or > 1440)
            {
                throw new InvalidDataException("MACHINE_POLICY_INPUT");
            }
            // The identity file is read with a 16384-byte limit and must carry OrganizationId and
            // DeviceId as GUIDs.
            using (var registration = System.Text.Json.JsonDocument.Parse(
                LocalFiles.ReadBytes(layout.IdentityPath, 16384)))
            {
                var organization = registration.RootElement.GetProperty("OrganizationId").GetGuid();
                var device = registration.RootElement.GetProperty("DeviceId").GetGuid();
                var now = DateTimeOffset.UtcNow;
                // The policy lists exactly one operator, memberId, and is valid from now until now
                // plus the chosen minutes; the login-screen flag is set only when the checkbox is
                // explicitly checked.
                var policy = new ServiceAccessPolicy(
                    1, organization, device, now, now.AddMinutes(value),
                    true, beforeLogin.IsChecked == true, [memberId]);
                // A policy that is invalid at the moment it is created is reported as
                // MACHINE_NOT_REGISTERED.
                if (!policy.IsValid(now))
                    throw new InvalidDataException("MACHINE_NOT_REGISTERED");
                // Nothing is written unless the administrator answers Yes; closing the dialog or
                // choosing No returns without changing any file.
                if (WpfMessageBox.Show(
                        $"Разрешить оператору {memberId:D} отдельный доступ к устройству {device:D} до {policy.ExpiresUtc.ToLocalTime():g}?\n" +
                        "Серверный срочный grant также обязателен.",
                        "DorlaDex — явное разрешение без пользователя",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    != MessageBoxResult.Yes)
                {
                    return;
                }
                // The policy is written atomically and only then has its file protection applied.
                LocalFiles.Atomic(layout.PolicyPath, policy);
                MachineServiceSecurity.ProtectFile(layout.PolicyPath);
                status.Text = $"Локальное разрешение сохранено. DeviceId: {device:D}. " +
                              "Срок ограничен; серверная политика и grant выдаются отдельно.";
            }
        });
        Action(panel, "Немедленно отозвать локальный доступ", status, delegate
        {
            // LocalFiles.NoLinks runs on the policy path before the delete; if it throws, the file
            // stays and Action reports the error.
            LocalFiles.NoLinks(layout.PolicyPath);
            if (File.Exists(layout.PolicyPath))
                File.Delete(layout.PolicyPath);
            status.Text = "Локальный доступ отозван. Текущий сеанс прекращается; обновление файла не возобновляет старый сеанс.";
        });
        // Disables the service before deleting its root so it is no longer running from those
        // files, then removes the policy and enrollment files; the identity file is not deleted
        // here, so a later install finds the registration and skips the invitation.
        Action(panel, "Остановить и удалить отдельную службу (сохранить регистрацию)", status, delegate
        {
            if (DesktopServiceInstallation.Installed(layout.Plan))
                DesktopServiceInstallation.Disable(layout.Plan);
            if (Directory.Exists(layout.Root))
                AgentSetup.Uninstall(layout.Root, trust);
            if (File.Exists(layout.PolicyPath))
                File.Delete(layout.PolicyPath);
            if (File.Exists(layout.EnrollmentPath))
                File.Delete(layout.EnrollmentPath);
            status.Text = "Служба и проверенные файлы удалены, машинная регистрация и ключ сохранены. Обычный Agent не изменён.";
        });
        app.Run(window);
        return 0;
    }

    /// <summary>
    /// Adds a label followed by a text box prefilled with text, and returns the box so a handler
    /// can read it later.
    /// </summary>
    private static WpfTextBox Field(WpfStackPanel panel, string label, string text = "")
    {
        panel.Children.Add(new WpfTextBlock
        {
            Text = label,
            Margin = new System.Windows.Thickness(0, 8, 0, 2)
        });
        var box = new WpfTextBox { Text = text };
        panel.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Adds a button that runs action on click. Only the listed exception types are caught; each is
    /// shown by its uppercased type name, so an InvalidDataException becomes
    /// "[WS-MACHINE-INVALIDDATAEXCEPTION]". Any other exception type escapes the click handler.
    /// </summary>
    private static void Action(WpfStackPanel panel, string text, WpfTextBlock status, System.Action action)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = text,
            Margin = new System.Windows.Thickness(0, 8, 0, 0)
        };
        panel.Children.Add(button);
        button.Click += delegate
        {
            try
            {
                action();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                              or InvalidOperationException or ArgumentException
                                              or InvalidDataException
                                              or System.Security.Cryptography.CryptographicException
                                              or System.Text.Json.JsonException
                                              or System.ComponentModel.Win32Exception)
            {
                status.Text = "Операция не завершена. Регистрация сохранена. [WS-MACHINE-" +
                              error.GetType().Name.ToUpperInvariant() + "]";
            }
        };
    }
}

/// <summary>
/// Collects a new personal password, its confirmation and file-transfer rights. The filling flag
/// stops the PasswordChanged handler from reacting while Generate fills the boxes, and generated
/// records whether the current Password came from Generate, which PersonalPassword.CanSet and the
/// copy button both depend on.
/// </summary>
internal sealed class PersonalPasswordEditor : WpfStackPanel
{
    private readonly int protectionVersion;
    private bool filling;
    private bool generated;

    /// <summary>
    /// Combines the two checkboxes into flags: both checked gives Upload | Download, neither gives
    /// None.
    /// </summary>
    internal FileTransferRights FileRights =>
        (AllowUpload.IsChecked == true ? FileTransferRights.Upload : FileTransferRights.None) |
        (AllowDownload.IsChecked == true ? FileTransferRights.Download : FileTransferRights.None);
    internal WpfPasswordBox Password { get; } = new WpfPasswordBox
    {
        MaxLength = 128,
        Margin = new System.Windows.Thickness(0, 5, 0, 12),
        MinHeight = 36
    };
    internal WpfPasswordBox Confirmation { get; } = new WpfPasswordBox
    {
        MaxLength = 128,
        Margin = new System.Windows.Thickness(0, 5, 0, 12),
        MinHeight = 36
    };
    internal WpfTextBox GeneratedDisplay { get; } = new WpfTextBox
    {
        IsReadOnly = true,
        FontSize = 23,
        MinHeight = 40,
        Margin = new System.Windows.Thickness(0, 5, 0, 8)
    };
    internal System.Windows.Controls.Button GenerateButton { get; } = new System.Windows.Controls.Button
    {
        Content = "Сгенерировать новый пароль",
        Margin = new System.Windows.Thickness(0, 0, 0, 8),
        MinHeight = 36
    };
    internal System.Windows.Controls.Button CopyButton { get; } = new System.Windows.Controls.Button
    {
        Content = "Копировать пароль",
        IsEnabled = false,
        Margin = new System.Windows.Thickness(0, 0, 0, 18),
        MinHeight = 36
    };
    internal WpfTextBlock Message { get; } = new WpfTextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };
    internal System.Windows.Controls.Button Save { get; } = new System.Windows.Controls.Button {
            Content = "Я разрешаю постоянный личный доступ",
            Margin = new System.Windows.Thickness(0, 16, 0, 0),
            MinHeight = 40
    };
    internal WpfCheckBox AllowUpload { get; } = new WpfCheckBox
    {
        Content = new WpfTextBlock
        {
            Text = "Разрешить копирование файлов в доступные мне папки локальных дисков",
            TextWrapping = System.Windows.TextWrapping.Wrap
        },
        Margin = new System.Windows.Thickness(0, 8, 0, 4)
    };
    internal WpfCheckBox AllowDownload { get; } = new WpfCheckBox
    {
        Content = new WpfTextBlock
        {
            Text = "Разрешить просмотр папок локальных дисков и получение файлов с моими правами Windows",
            TextWrapping = System.Windows.TextWrapping.Wrap
        },
        Margin = new System.Windows.Thickness(0, 4, 0, 8)
    };

    /// <summary>
    /// A server protection version of 1 or higher enables generation and fills in a random password
    /// at once; a lower version leaves only a typed phrase and shows a message explaining why.
    /// </summary>
    internal PersonalPasswordEditor(int serverProtectionVersion)
    {
        protectionVersion = serverProtectionVersion;
        Children.Add(new WpfTextBlock
        {
            Text = "Случайный пароль — 10 символов, две группы по 5. Или введите свою уникальную фразу из 15–128 символов.",
            TextWrapping = System.Windows.TextWrapping.Wrap
        });
        Children.Add(GeneratedDisplay);
        Children.Add(GenerateButton);
        Children.Add(CopyButton);
        Children.Add(new WpfTextBlock { Text = "Новый пароль" });
        Children.Add(Password);
        Children.Add(new WpfTextBlock { Text = "Повторите новый пароль" });
        Children.Add(Confirmation);
        Children.Add(AllowUpload);
        Children.Add(AllowDownload);
        Children.Add(Message);
        Children.Add(Save);
        System.Windows.Automation.AutomationProperties.SetAutomationId(GenerateButton, "GeneratePersonalPassword");
        System.Windows.Automation.AutomationProperties.SetAutomationId(GeneratedDisplay, "GeneratedPersonalPassword");
        System.Windows.Automation.AutomationProperties.SetAutomationId(Save, "SavePersonalPassword");
        // Any manual change to Password discards the generated state, hides the display and
        // disables copying; edits to Confirmation alone leave the generated state in place.
        Password.PasswordChanged += delegate
        {
            if (filling)
                return;
            generated = false;
            GeneratedDisplay.Clear();
            CopyButton.IsEnabled = false;
        };
        GenerateButton.IsEnabled = protectionVersion >= 1;
        GenerateButton.Click += delegate { Generate(); };
        // Copies only while generated is set; an ExternalException from the clipboard is reported
        // as busy instead of being thrown.
        CopyButton.Click += delegate
        {
            try
            {
                if (generated)
                    WpfClipboard.SetText(GeneratedDisplay.Text);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                Message.Text = "Буфер обмена занят. Повторите копирование.";
            }
        };
        if (GenerateButton.IsEnabled)
        {
            Generate();
        }
        else
        {
            Message.Text = "Сервер ещё не подтвердил новую защиту от перебора. Пока используйте личную фразу из 15–128 символов.";
        }
    }

    /// <summary>
    /// Setting Password below raises PasswordChanged; with filling set, that handler returns early,
    /// so generated is not reset by the assignment. The finally block clears filling even when
    /// generation throws.
    /// </summary>
    private void Generate()
    {
        filling = true;
        try
        {
            var secret = PersonalPassword.Generate();
            Password.Password = secret;
            Confirmation.Password = secret;
            GeneratedDisplay.Text = PersonalPassword.Display(secret);
            generated = true;
            CopyButton.IsEnabled = true;
            Message.Text = "";
        }
        finally
        {
            filling = false;
        }
    }

    /// <summary>
    /// Succeeds only when both boxes match and CanSet accepts the secret for the current generated
    /// flag and protection version; on failure the out value is emptied and one combined message is
    /// shown, whatever the actual cause.
    /// </summary>
    internal bool TrySecret(out string secret)
    {
        secret = Password.Password;
        if (secret == Confirmation.Password &&
            PersonalPassword.CanSet(secret, generated, protectionVersion))
        {
            return true;
        }
        secret = "";
        Message.Text =
            "Пароли должны совпадать. Сгенерируйте случайный пароль кнопкой или задайте свою фразу из 15–128 символов.";
        return false;
    }

    /// <summary>
    /// Password.Clear raises PasswordChanged while filling is false, which already clears the
    /// display and copy state; the explicit resets repeat that so all state ends cleared after this
    /// call.
    /// </summary>
    internal void ClearSecret()
    {
        Password.Clear();
        Confirmation.Clear();
        GeneratedDisplay.Clear();
        generated = false;
        CopyButton.IsEnabled = false;
    }
}

/// <summary>
/// Keeps a desktop registration across a deliberate binary reinstall.
/// </summary>
internal static class PreservedInstallation
{
    /// <summary>
    /// Moves the desktop install root to a uniquely named sibling, runs install, and returns the
    /// sibling path; on any failure during install the new root is deleted and the old one moved
    /// back before the exception is rethrown. The returned directory is not deleted here.
    /// </summary>
    internal static string ReplaceIdle(string root, string identityPath, long sequence, Action install)
    {
        root = Path.GetFullPath(root);
        identityPath = Path.GetFullPath(identityPath);
        LocalFiles.PrivateDirectory(root, false);
        var parent = Path.GetDirectoryName(root) ??
                     throw new InvalidDataException("RESTORE_ROOT");
        // The identity file must lie outside the root, because the root is about to be moved away;
        // the added separator keeps a sibling such as "root2" from counting as inside "root".
        if (identityPath.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                    StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("RESTORE_IDENTITY_INSIDE_ROOT");
        }
        var existingConfig = Path.Combine(root, "installation.json");
        if (File.Exists(existingConfig))
        {
            var existing = LocalFiles.Read<InstallationConfig>(existingConfig);
            // An existing config must describe a desktop, non-machine install that points at this
            // same identity path, compared case-insensitively.
            if (existing.MachineService || !existing.Desktop ||
                !Path.GetFullPath(existing.IdentityPath).Equals(identityPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("RESTORE_IDENTITY_MISMATCH");
            }
        }
        var statePath = Path.Combine(root, "state.json");
        if (File.Exists(statePath))
        {
            var state = LocalFiles.Read<UpdateState>(statePath);
            // Refuses while an update is pending or when sequence is below the highest version
            // seen. Example: Current 5 and HighestAttempted 7 reject sequence 6 but accept 7.
            if (state.Pending != null ||
                sequence < Math.Max(state.Current, state.HighestAttempted))
            {
                throw new InvalidDataException("RESTORE_DOWNGRADE_OR_PENDING");
            }
        }
        // Enumeration alone cannot prove that a concurrent updater left the tree quiet.
        var pending = new Stack<string>();
        pending.Push(root);
        var count = 0;
        // Walks the whole tree depth-first without following links: more than 8192 entries in
        // total, or any reparse point, aborts before anything is moved.
        while (pending.TryPop(out var directory))
        {
            foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                if (++count > 8192 ||
                    (entry.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("RESTORE_TREE");
                }
                if (entry is DirectoryInfo)
                    pending.Push(entry.FullName);
            }
        }
        // The preserved path must stay in the same parent directory and begin with the root path
        // plus ".preserved-"; otherwise nothing is moved.
        var preserved = Path.GetFullPath(
            root + ".preserved-" + Guid.NewGuid().ToString("N"));
        if (Path.GetDirectoryName(preserved) != parent ||
            !preserved.StartsWith(root + ".preserved-", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("RESTORE_BOUNDARY");
        }
        var locks = new List<FileStream>();
        try
        {
            // Acquires the application pins and opens the three lock files with only delete
            // sharing, so an open handle held elsewhere in a conflicting mode makes this step
            // throw before the move.
            locks.AddRange(ApplicationPins.AcquireAllIdle(root));
            // Check the same coordination files the supervisor and updater use.
            foreach (var name in new[] { "bootstrap.lock", "launcher.lock", "updater.lock" })
            {
                locks.Add(new FileStream(
                    Path.Combine(root, name), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.Delete));
            }
            // The handles are released just before the move, since open handles inside the root
            // would make Directory.Move fail.
            foreach (var held in locks)
                held.Dispose();
            locks.Clear();
            Directory.Move(root, preserved);
            try
            {
                install();
            }
            catch
            {
                // A root that install() had begun is removed first, so the preserved copy always
                // moves back.
                if (Directory.Exists(root))
                    Directory.Delete(root, true);
                Directory.Move(preserved, root);
                throw;
            }
            return preserved;
        }
        finally
        {
            // Closes whatever handles are still held when an exception left the list unreleased;
            // after the normal release the list is already empty.
            foreach (var held in locks)
                held.Dispose();
        }
    }
}
