namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// Otak dari mode Agent — loop "pikir → kerja → lapor". Setiap jawaban AI diurai menjadi
/// aksi; aksinya dikerjakan oleh <see cref="IAgentActionRunner"/>; hasilnya dikembalikan ke
/// AI sebagai observasi untuk langkah berikutnya, sampai AI menyatakan selesai atau batas
/// ronde tercapai.
/// <para>
/// Loop hanya tahu cara memanggil AI (<see cref="IAgentBrain"/>) dan cara mengerjakan aksi
/// (<see cref="IAgentActionRunner"/>).
/// Pemisahan ini membuat loop-nya bisa diuji tanpa server AI ataupun mesin Windows sungguhan.
/// </para>
/// </summary>
public sealed class AgentLoop
{
    private readonly IAgentBrain _brain;
    private readonly IAgentActionRunner _actions;
    private readonly AgentSession _session;

    /// <param name="brain">Otak yang menjawab permintaan.</param>
    /// <param name="actions">Penjalan aksi.</param>
    /// <param name="session">Sesi UI yang menerima garis besar, aksi, dan jawaban akhir.</param>
    public AgentLoop(IAgentBrain brain, IAgentActionRunner actions, AgentSession session)
    {
        _brain = brain ?? throw new ArgumentNullException(nameof(brain));
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>Dipanggil tepat sebelum aksi dikerjakan — untuk menyorot langkah di UI.</summary>
    public event EventHandler<AgentAction>? ActionStarted;

    /// <summary>Dipanggil setelah aksi selesai, beserta hasilnya.</summary>
    public event EventHandler<AgentActionOutcome>? ActionFinished;

    /// <summary>Sesi UI yang dipakai loop ini.</summary>
    public AgentSession Session => _session;

    /// <summary>Jalankan permintaan sampai selesai atau dibatalkan. Hasil/errornya ditulis ke <see cref="Session"/>.</summary>
    /// <returns>Tugas yang selesai saat loop berhenti — Ok atau pun error.</returns>
    public Task RunAsync(string request, CancellationToken cancellationToken = default) =>
        RunAsync(request, null, cancellationToken);

    /// <summary>
    /// Jalankan satu permintaan agen beserta lampiran dan riwayat percakapan sebelumnya.
    /// </summary>
    public Task RunAsync(string request, IReadOnlyList<ChatAttachment>? attachments,
                         IReadOnlyList<AgentHistoryItem>? history,
                         CancellationToken cancellationToken = default) =>
        RunCoreAsync(request, attachments, history, cancellationToken);

    /// <summary>
    /// Backward-compatible overload untuk kode/host lama yang belum punya riwayat multimodal.
    /// Lampiran tetap terkirim untuk request aktif.
    /// </summary>
    public Task RunAsync(string request, IReadOnlyList<ChatAttachment>? attachments,
                         CancellationToken cancellationToken = default) =>
        RunCoreAsync(request, attachments, null, cancellationToken);

    private async Task RunCoreAsync(string request,
                                    IReadOnlyList<ChatAttachment>? attachments,
                                    IReadOnlyList<AgentHistoryItem>? history,
                                    CancellationToken cancellationToken)
    {
        // An empty request is still run when attachments are present, so a bare image or document
        // can be sent on its own.
        if (string.IsNullOrWhiteSpace(request) && (attachments is null || attachments.Count == 0)) return;
        _session.Begin(request?.Trim() ?? string.Empty);

        var prompt = request?.Trim() ?? string.Empty;
        // The flag is set the first time a follow-up asks for a final answer, so a second reply
        // with no actions or no known actions ends the run instead of looping.
        var askedForFinal = false; // jangan minta jawaban akhir dua kali berturut-turut
        try
        {
            // Rounds 0 through 6 allow at most seven calls to the AI, follow-ups included; if all
            // are used, the loop falls through to the "not finished" message below.
            for (var round = 0; round <= 6; round++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Lampiran dan riwayat native hanya dipakai pada ronde pertama.
                // Setelah AI bertindak, keputusan berikutnya dapat dilanjutkan lewat ringkasan teks.
                var result = round == 0
                    ? await _brain.AskAsync(prompt, attachments, history, cancellationToken).ConfigureAwait(false)
                    : await _brain.AskAsync(prompt, cancellationToken).ConfigureAwait(false);
                if (!result.Ok)
                {
                    // A rejected reply shows the server's own error text as is; other failures go
                    // through DescribeFailure so an empty transport error still gives the user a
                    // message.
                    _session.Fail(result.Rejected ? result.Error : DescribeFailure(result.Error));
                    return;
                }

                var answer = AgentAnswer.Parse(result.Text);
                if (!answer.HasActions)
                {
                    // Tanpa aksi → anggap final. Tetapi kalau AI lupa menandainya lalu
                    // mengoceh (mis. tiba-tiba ingin cerita), minta sekali lagi jawaban
                    // akhir yang benar setelah mengumpulkan hasil kerja.
                    if (!answer.Done && !askedForFinal)
                    {
                        askedForFinal = true;
                        // The follow-up is built from the session's recorded steps, so the AI sees
                        // what has already run before it writes its final answer.
                        prompt = _session.BuildFollowUp();
                        continue;
                    }

                    _session.Finish(answer.Say);
                    return;
                }

                // Only the actions the session accepts are run; the rest of the parsed answer is
                // dropped here.
                var accepted = _session.Accept(answer);
                if (accepted.Count == 0)
                {
                    // Aksi ada tapi tidak satu pun yang dikenal — anggap saja ucapan.
                    if (askedForFinal) { _session.Finish(answer.Say); return; }
                    askedForFinal = true;
                    prompt = _session.BuildFollowUp();
                    continue;
                }

                foreach (var action in accepted)
                {
                    // Cancellation is checked between actions, so a cancel stops before the next
                    // action rather than partway through a batch.
                    cancellationToken.ThrowIfCancellationRequested();
                    // StartStep must come before the runner, and CompleteStep must follow it for
                    // every action, so each UI step always closes exactly once.
                    _session.StartStep(action.Describe());
                    ActionStarted?.Invoke(this, action);

                    // Kalau penjalan melempar, langkah tetap selesai sebagai gagal —
                    // tanpa ini, langkah macet di "sedang dikerjakan" selamanya.
                    AgentActionOutcome outcome;
                    try
                    {
                        outcome = _actions.Run(action);
                    }
                    catch (Exception ex)
                    {
                        // A runner exception becomes a failed outcome with empty data, and the
                        // remaining actions in this round still run.
                        outcome = new AgentActionOutcome(false, "gagal: " + ex.Message, "");
                    }
                    _session.CompleteStep(outcome.Ok, outcome.Detail, outcome.Data);
                    ActionFinished?.Invoke(this, outcome);
                }

                // Kembalikan fakta hasil kerja ke AI agar ronde berikutnya punya gambaran nyata.
                prompt = _session.BuildFollowUp();
            }

            _session.Finish("Aku sudah mencoba beberapa langkah tetapi belum selesai. Coba minta lebih spesifik, atau periksa sendiri hasilnya.");
        }
        catch (OperationCanceledException)
        {
            // This catch covers cancellation from the token checks and from the brain calls, and
            // ends the session as cancelled rather than failed.
            _session.Cancel();
        }
        catch (Exception ex)
        {
            _session.Fail("Terjadi kesalahan saat menjalankan permintaan: " + ex.Message);
        }
    }

    /// <summary>Pesan kesalahan transport ke pengguna, dengan teks bawaan bila kosong.</summary>
    private static string DescribeFailure(string error)
        => error.Length > 0 ? error : "Server AI tidak bisa dihubungi. Periksa koneksi dan alamat server di Pengaturan.";
}
