/*
 * Holds seven profile settings, six flags and a uint messageDueDate, as an immutable record with
 * value equality, and converts it to and from a BigEndianStream. The record keeps each value in a
 * readonly backing field and exposes it through an init-only property. Equality, hashing, ToString
 * and Deconstruct all read those same fields. FfiConverterTypeProfileUserSetting reads and writes
 * the fields in constructor order, so the record's parameter order and the converter's stream
 * order must stay in step.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using CallbackStatus=System.Int32;
using Handle=System.UInt64;
namespace WelsaLin {
internal record ProfileUserSetting {
    /// <summary>
    /// Hiding the backing fields in the debugger means each value appears once, through its public
    /// property, rather than twice.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly bool filter_message;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly bool prevent_search;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly bool prevent_invite_chatroom;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly bool multi_signaling;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly bool apns_ack_switch;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly bool auto_join_chatroom;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly uint message_due_date;
    /// <summary>
    /// The parameter order here is the order in which the converter's Read passes values from the
    /// stream.
    /// </summary>
    public ProfileUserSetting(bool filterMessage, bool preventSearch, bool preventInviteChatroom, bool multiSignaling, bool apnsAckSwitch, bool autoJoinChatroom, uint messageDueDate) {
        this.filter_message = filterMessage;
        this.prevent_search = preventSearch;
        this.prevent_invite_chatroom = preventInviteChatroom;
        this.multi_signaling = multiSignaling;
        this.apns_ack_switch = apnsAckSwitch;
        this.auto_join_chatroom = autoJoinChatroom;
        this.message_due_date = messageDueDate;
    }

    /// <summary>
    /// Instances compare equal only when their runtime types match exactly, so a derived record
    /// that overrides this never equals a plain ProfileUserSetting with the same values.
    /// </summary>
    virtual protected System.Type EqualityContract => typeof(ProfileUserSetting);
    /// <summary>
    /// Each init accessor writes the readonly backing field, so a value can be set only in the
    /// constructor, an object initializer or a with expression, and never afterwards.
    /// </summary>
    public bool filterMessage {
        get { return filter_message; }
        init { filter_message = value; }
    }
    public bool preventSearch {
        get { return prevent_search; }
        init { prevent_search = value; }
    }
    public bool preventInviteChatroom {
        get { return prevent_invite_chatroom; }
        init { prevent_invite_chatroom = value; }
    }
    public bool multiSignaling {
        get { return multi_signaling; }
        init { multi_signaling = value; }
    }
    public bool apnsAckSwitch {
        get { return apns_ack_switch; }
        init { apns_ack_switch = value; }
    }
    public bool autoJoinChatroom {
        get { return auto_join_chatroom; }
        init { auto_join_chatroom = value; }
    }
    public uint messageDueDate {
        get { return message_due_date; }
        init { message_due_date = value; }
    }

    /// <summary>
    /// The output takes the form "ProfileUserSetting { filterMessage = True, preventSearch = False,
    /// ..., messageDueDate = 0 }". The space before the closing brace is added only because
    /// PrintMembers returns true.
    /// </summary>
    public override string ToString() {
        StringBuilder builder = new StringBuilder();
        builder.Append("ProfileUserSetting");
        builder.Append(" { ");
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <summary>
    /// Booleans are appended through StringBuilder.Append(bool), which writes "True" or "False".
    /// The method returns true to tell ToString that members were written.
    /// </summary>
    virtual protected bool PrintMembers(StringBuilder builder) {
        // This throws InsufficientExecutionStackException when the stack is nearly exhausted, so a
        // deeply recursive ToString fails with a catchable exception instead of overflowing the
        // stack.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("filterMessage = ");
        builder.Append(filter_message);
        builder.Append(", preventSearch = ");
        builder.Append(prevent_search);
        builder.Append(", preventInviteChatroom = ");
        builder.Append(prevent_invite_chatroom);
        builder.Append(", multiSignaling = ");
        builder.Append(multi_signaling);
        builder.Append(", apnsAckSwitch = ");
        builder.Append(apns_ack_switch);
        builder.Append(", autoJoinChatroom = ");
        builder.Append(auto_join_chatroom);
        builder.Append(", messageDueDate = ");
        builder.Append(message_due_date);
        return true;
    }
    /// <summary>
    /// Starting from the hash of EqualityContract, each step multiplies the running value by
    /// -1521134295 and adds the next field's hash. In the default unchecked context the int
    /// multiply wraps on overflow instead of throwing. The same fields feed Equals, so records that
    /// are equal always produce equal hashes.
    /// </summary>
    public override int GetHashCode() {
        return ((((((EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(filter_message)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(prevent_search)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(prevent_invite_chatroom)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(multi_signaling)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(apns_ack_switch)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(auto_join_chatroom)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(message_due_date);
    }

    /// <summary>
    /// Comparing the same reference returns true at once, and null returns false. Otherwise every
    /// field and EqualityContract must match, and the &amp;&amp; chain stops at the first
    /// difference.
    /// </summary>
    virtual public bool Equals(ProfileUserSetting? other) {
        if ((object)this == other) return true;
        if ((object)other == null) return false;
        return EqualityContract == other.EqualityContract && EqualityComparer<bool>.Default.Equals(filter_message, other.filter_message) && EqualityComparer<bool>.Default.Equals(prevent_search, other.prevent_search) && EqualityComparer<bool>.Default.Equals(prevent_invite_chatroom, other.prevent_invite_chatroom) && EqualityComparer<bool>.Default.Equals(multi_signaling, other.multi_signaling) && EqualityComparer<bool>.Default.Equals(apns_ack_switch, other.apns_ack_switch) && EqualityComparer<bool>.Default.Equals(auto_join_chatroom, other.auto_join_chatroom) && EqualityComparer<uint>.Default.Equals(message_due_date, other.message_due_date);
    }
    /// <summary>
    /// A with expression calls this copy constructor and then applies its initializers. All seven
    /// fields are value types, so the copy shares nothing with the original.
    /// </summary>
    protected ProfileUserSetting(ProfileUserSetting original) {
        this.filter_message = original.filter_message;
        this.prevent_search = original.prevent_search;
        this.prevent_invite_chatroom = original.prevent_invite_chatroom;
        this.multi_signaling = original.multi_signaling;
        this.apns_ack_switch = original.apns_ack_switch;
        this.auto_join_chatroom = original.auto_join_chatroom;
        this.message_due_date = original.message_due_date;
    }
    /// <summary>
    /// Supports positional deconstruction such as var (f, p, i, m, a, j, d) = setting, in the same
    /// order as the constructor.
    /// </summary>
    public void Deconstruct(out bool filterMessage, out bool preventSearch, out bool preventInviteChatroom, out bool multiSignaling, out bool apnsAckSwitch, out bool autoJoinChatroom, out uint messageDueDate) {
        filterMessage = this.filterMessage;
        preventSearch = this.preventSearch;
        preventInviteChatroom = this.preventInviteChatroom;
        multiSignaling = this.multiSignaling;
        apnsAckSwitch = this.apnsAckSwitch;
        autoJoinChatroom = this.autoJoinChatroom;
        messageDueDate = this.messageDueDate;
    }
}
/// <summary>
/// Converts ProfileUserSetting to and from the stream. The same single shared instance is used
/// whenever the record appears nested, as it does inside ProfileStateResponse.
/// </summary>
class FfiConverterTypeProfileUserSetting: FfiConverterRustBuffer<ProfileUserSetting> {
    public static FfiConverterTypeProfileUserSetting INSTANCE = new FfiConverterTypeProfileUserSetting();

    /// <summary>
    /// Arguments are evaluated left to right, so the six flags are consumed first, in constructor
    /// order, followed by messageDueDate.
    /// </summary>
    override public ProfileUserSetting Read(BigEndianStream stream) {
        return new ProfileUserSetting(
            FfiConverterBoolean.INSTANCE.Read(stream),
            FfiConverterBoolean.INSTANCE.Read(stream),
            FfiConverterBoolean.INSTANCE.Read(stream),
            FfiConverterBoolean.INSTANCE.Read(stream),
            FfiConverterBoolean.INSTANCE.Read(stream),
            FfiConverterBoolean.INSTANCE.Read(stream),
            FfiConverterUInt32.INSTANCE.Read(stream)
        );
    }

    /// <summary>
    /// This must cover the same seven fields as Write, so that an enclosing record's size total
    /// stays correct.
    /// </summary>
    override public int AllocationSize(ProfileUserSetting value) {
        return 
            FfiConverterBoolean.INSTANCE.AllocationSize(value.filterMessage) +
            FfiConverterBoolean.INSTANCE.AllocationSize(value.preventSearch) +
            FfiConverterBoolean.INSTANCE.AllocationSize(value.preventInviteChatroom) +
            FfiConverterBoolean.INSTANCE.AllocationSize(value.multiSignaling) +
            FfiConverterBoolean.INSTANCE.AllocationSize(value.apnsAckSwitch) +
            FfiConverterBoolean.INSTANCE.AllocationSize(value.autoJoinChatroom) +
            FfiConverterUInt32.INSTANCE.AllocationSize(value.messageDueDate);
    }

    /// <summary>
    /// The write order matches Read exactly. Reordering any of the six flags would make them come
    /// back swapped, without any error.
    /// </summary>
    public override void Write(ProfileUserSetting value, BigEndianStream stream) {
            FfiConverterBoolean.INSTANCE.Write(value.filterMessage, stream);
            FfiConverterBoolean.INSTANCE.Write(value.preventSearch, stream);
            FfiConverterBoolean.INSTANCE.Write(value.preventInviteChatroom, stream);
            FfiConverterBoolean.INSTANCE.Write(value.multiSignaling, stream);
            FfiConverterBoolean.INSTANCE.Write(value.apnsAckSwitch, stream);
            FfiConverterBoolean.INSTANCE.Write(value.autoJoinChatroom, stream);
            FfiConverterUInt32.INSTANCE.Write(value.messageDueDate, stream);
    }
}
}
