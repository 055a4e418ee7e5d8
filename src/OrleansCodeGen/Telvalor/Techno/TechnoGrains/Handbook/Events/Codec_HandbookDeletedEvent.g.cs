#pragma warning disable 162, 219, 414, 693, 1591, 8019, 8073, 8600, 8601, 8602, 8603, 8604, 8629
namespace OrleansCodeGen.Telvalor.Techno.TechnoGrains.Handbook.Events
{
    using global::Telvalor.Techno.TechnoGrains.Handbook.Events;
    using global::Orleans;
    using global::Orleans.Async;
    using global::Orleans.Runtime;
    using global::Orleans.Runtime.Providers;
    using global::Orleans.Runtime.Scheduler;
    using global::Orleans.Serialization;
    using global::Orleans.Serialization.Buffers;
    using global::Orleans.Serialization.Buffers.Adaptors;
    using global::Orleans.Serialization.Cloning;
    using global::Orleans.Serialization.Codecs;
    using global::Orleans.Serialization.Codecs.Expressions;
    using global::Orleans.Serialization.Configuration;
    using global::Orleans.Serialization.GeneratedCodeHelpers;
    using global::Orleans.Serialization.Invocation;
    using global::Orleans.Serialization.Serializers;
    using global::Orleans.Serialization.Session;
    using global::Orleans.Serialization.TypeSystem;
    using global::Orleans.Services;
    using global::Orleans.Timers;
    using global::Orleans.Transactions;
    using global::Orleans.Transactions.Abstractions;
    using global::Orleans.Versions.Compatibility;
    using global::Orleans.Versions.Selector;
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.ComponentModel;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Threading.Tasks;
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("OrleansCodeGen", "7.0.0.0")]
    public sealed class Codec_HandbookDeletedEvent : global::Orleans.Serialization.Codecs.IFieldCodec<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent>
    {
        private readonly global::System.Type _codecFieldType = typeof(global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent);
        private readonly global::Orleans.Serialization.Activators.IActivator<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent> _activator;
        public Codec_HandbookDeletedEvent(global::Orleans.Serialization.Activators.IActivator<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent> _activator)
        {
            this._activator = global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.UnwrapService<global::Orleans.Serialization.Activators.IActivator<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent>>(this, _activator);
        }

        private static readonly global::System.Action<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent, string> setField0 = (global::System.Action<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent, string>)global::Orleans.Serialization.Utilities.FieldAccessor.GetReferenceSetter(typeof(global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent), "<GrainName>k__BackingField");
        private static readonly global::System.Action<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent, string> setField1 = (global::System.Action<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent, string>)global::Orleans.Serialization.Utilities.FieldAccessor.GetReferenceSetter(typeof(global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent), "<GrainType>k__BackingField");
        private static readonly global::System.Action<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent, string> setField2 = (global::System.Action<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent, string>)global::Orleans.Serialization.Utilities.FieldAccessor.GetReferenceSetter(typeof(global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent), "<HandbookName>k__BackingField");
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Serialize<TBufferWriter>(ref global::Orleans.Serialization.Buffers.Writer<TBufferWriter> writer, global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent instance) where TBufferWriter : global::System.Buffers.IBufferWriter<byte>
        {
            global::Orleans.Serialization.Codecs.StringCodec.WriteField(ref writer, 0, instance.GrainName);
            global::Orleans.Serialization.Codecs.StringCodec.WriteField(ref writer, 1, instance.GrainType);
            global::Orleans.Serialization.Codecs.StringCodec.WriteField(ref writer, 1, instance.HandbookName);
            writer.WriteEndBase();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Deserialize<TReaderInput>(ref global::Orleans.Serialization.Buffers.Reader<TReaderInput> reader, global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent instance)
        {
            uint fieldId = 0;
            global::Orleans.Serialization.WireProtocol.Field header = default(global::Orleans.Serialization.WireProtocol.Field);
            global::Orleans.Serialization.Codecs.FieldHeaderCodec.ReadFieldHeader(ref reader, ref header);
            if (header.IsEndBaseOrEndObject == false)
            {
                fieldId += header.FieldIdDelta;
                if (fieldId == 0)
                {
                    setField0(instance, global::Orleans.Serialization.Codecs.StringCodec.ReadValue(ref reader, header));
                    global::Orleans.Serialization.Codecs.FieldHeaderCodec.ReadFieldHeader(ref reader, ref header);
                    if (header.IsEndBaseOrEndObject) goto Done;
                    fieldId += header.FieldIdDelta;
                }

                if (fieldId == 1)
                {
                    setField1(instance, global::Orleans.Serialization.Codecs.StringCodec.ReadValue(ref reader, header));
                    global::Orleans.Serialization.Codecs.FieldHeaderCodec.ReadFieldHeader(ref reader, ref header);
                    if (header.IsEndBaseOrEndObject) goto Done;
                    fieldId += header.FieldIdDelta;
                }

                if (fieldId == 2)
                {
                    setField2(instance, global::Orleans.Serialization.Codecs.StringCodec.ReadValue(ref reader, header));
                    global::Orleans.Serialization.Codecs.FieldHeaderCodec.ReadFieldHeader(ref reader, ref header);
                }

                global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.ConsumeEndBaseOrEndObject(ref reader, ref header);
            }

            Done:
            fieldId = 0;
            if (header.IsEndBaseFields)
            {
                global::Orleans.Serialization.Codecs.FieldHeaderCodec.ReadFieldHeader(ref reader, ref header);
                global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.ConsumeEndBaseOrEndObject(ref reader, ref header);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteField<TBufferWriter>(ref global::Orleans.Serialization.Buffers.Writer<TBufferWriter> writer, uint fieldIdDelta, global::System.Type expectedType, global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent value) where TBufferWriter : global::System.Buffers.IBufferWriter<byte>
        {
            if (value is null || value.GetType() == typeof(global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent))
            {
                if (global::Orleans.Serialization.Codecs.ReferenceCodec.TryWriteReferenceField(ref writer, fieldIdDelta, expectedType, value))
                {
                    return;
                }

                writer.WriteStartObject(fieldIdDelta, expectedType, this._codecFieldType);
                this.Serialize(ref writer, value);
                writer.WriteEndObject();
            }
            else
            {
                global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.SerializeUnexpectedType(ref writer, fieldIdDelta, expectedType, value);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent ReadValue<TReaderInput>(ref global::Orleans.Serialization.Buffers.Reader<TReaderInput> reader, global::Orleans.Serialization.WireProtocol.Field field)
        {
            if (field.IsReference)
            {
                return global::Orleans.Serialization.Codecs.ReferenceCodec.ReadReference<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent, TReaderInput>(ref reader, field);
            }

            field.EnsureWireTypeTagDelimited();
            var schemaType = field.FieldType;
            if (schemaType is null || schemaType == this._codecFieldType)
            {
                var result = _activator.Create();
                global::Orleans.Serialization.Codecs.ReferenceCodec.RecordObject(reader.Session, result);
                this.Deserialize(ref reader, result);
                return result;
            }

            return global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.DeserializeUnexpectedType<TReaderInput, global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent>(ref reader, field);
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("OrleansCodeGen", "7.0.0.0")]
    public sealed class Copier_HandbookDeletedEvent : global::Orleans.Serialization.Cloning.IDeepCopier<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent>
    {
        private readonly global::Orleans.Serialization.Activators.IActivator<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent> _activator;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent DeepCopy(global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent original, global::Orleans.Serialization.Cloning.CopyContext context)
        {
            if (context.TryGetCopy<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent>(original, out var result))
            {
                return result;
            }

            if (original.GetType() != typeof(global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent))
            {
                return context.DeepCopy(original);
            }

            result = this._activator.Create();
            context.RecordCopy(original, result);
            this.DeepCopy(original, result, context);
            return result;
        }

        public Copier_HandbookDeletedEvent(global::Orleans.Serialization.Activators.IActivator<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent> _activator)
        {
            this._activator = global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.UnwrapService<global::Orleans.Serialization.Activators.IActivator<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent>>(this, _activator);
        }

        private static readonly global::System.Action<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent, string> setField0 = (global::System.Action<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent, string>)global::Orleans.Serialization.Utilities.FieldAccessor.GetReferenceSetter(typeof(global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent), "<GrainName>k__BackingField");
        private static readonly global::System.Action<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent, string> setField1 = (global::System.Action<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent, string>)global::Orleans.Serialization.Utilities.FieldAccessor.GetReferenceSetter(typeof(global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent), "<GrainType>k__BackingField");
        private static readonly global::System.Action<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent, string> setField2 = (global::System.Action<global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent, string>)global::Orleans.Serialization.Utilities.FieldAccessor.GetReferenceSetter(typeof(global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent), "<HandbookName>k__BackingField");
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void DeepCopy(global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent input, global::Telvalor.Techno.TechnoGrains.Handbook.Events.HandbookDeletedEvent output, global::Orleans.Serialization.Cloning.CopyContext context)
        {
            setField0(output, input.GrainName);
            setField1(output, input.GrainType);
            setField2(output, input.HandbookName);
        }
    }
}
#pragma warning restore 162, 219, 414, 693, 1591, 8019, 8073, 8600, 8601, 8602, 8603, 8604, 8629
