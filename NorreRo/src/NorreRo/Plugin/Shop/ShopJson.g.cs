namespace NorreRo.Plugin.Shop
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.ComponentModel;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.InteropServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Schema;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using AliasFunctionOfJsonSerializerOptionsResolverFunctionJsonSerializerContext = global::System.Func<global::System.Text.Json.JsonSerializerOptions, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver>;
    internal sealed partial class ShopJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CouponPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[14];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).Code,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("Code", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).Kind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).Value,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("Value", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).MinOrderCents,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MinOrderCents",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("MinOrderCents", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).MaxUses,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxUses",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("MaxUses", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).Used,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Used",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("Used", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).OncePerCustomer,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OncePerCustomer",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("OncePerCustomer", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTime>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).StartsUtc,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StartsUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("StartsUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.DateTime>), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTime>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).ExpiresUtc,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExpiresUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("ExpiresUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.DateTime>), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).Category,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Category",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("Category", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
            properties[10].IsGetNullable = false;
            properties[10].IsSetNullable = false;

            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).Active,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Active",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("Active", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);

            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).Note,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Note",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("Note", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);
            properties[12].IsGetNullable = false;
            properties[12].IsSetNullable = false;

            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::NorreRo.Plugin.Shop.Coupon),
                Converter = null,
                Getter = static obj => ((global::NorreRo.Plugin.Shop.Coupon)obj).CreatedUtc,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreatedUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Coupon).GetProperty("CreatedUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null)!,
            };

            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);
            return properties;
        }

        private void CouponSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::NorreRo.Plugin.Shop.Coupon value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_Id, value.Id);
            writer.WriteString(PropName_Code, value.Code);
            writer.WriteString(PropName_Kind, value.Kind);
            writer.WriteNumber(PropName_Value, value.Value);
            writer.WriteNumber(PropName_MinOrderCents, value.MinOrderCents);
            writer.WriteNumber(PropName_MaxUses, value.MaxUses);
            writer.WriteNumber(PropName_Used, value.Used);
            writer.WriteBoolean(PropName_OncePerCustomer, value.OncePerCustomer);
            writer.WritePropertyName(PropName_StartsUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.StartsUtc, NullableDateTime);
            writer.WritePropertyName(PropName_ExpiresUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ExpiresUtc, NullableDateTime);
            writer.WriteString(PropName_Category, value.Category);
            writer.WriteBoolean(PropName_Active, value.Active);
            writer.WriteString(PropName_Note, value.Note);
            writer.WriteString(PropName_CreatedUtc, value.CreatedUtc);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CouponCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(long),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Code",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Value",
                ParameterType = typeof(long),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "MinOrderCents",
                ParameterType = typeof(long),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "MaxUses",
                ParameterType = typeof(int),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Used",
                ParameterType = typeof(int),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "OncePerCustomer",
                ParameterType = typeof(bool),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "StartsUtc",
                ParameterType = typeof(global::System.Nullable<global::System.DateTime>),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "ExpiresUtc",
                ParameterType = typeof(global::System.Nullable<global::System.DateTime>),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Category",
                ParameterType = typeof(string),
                Position = 10,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Active",
                ParameterType = typeof(bool),
                Position = 11,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Note",
                ParameterType = typeof(string),
                Position = 12,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "CreatedUtc",
                ParameterType = typeof(global::System.DateTime),
                Position = 13,
                IsNullable = false,
                IsMemberInitializer = true
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable 0618 // Suppress transitive Obsolete member usage warnings
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::NorreRo.Plugin.Shop.Product> Product
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AotAnalysis", "IL3050:AotAnalysis", Justification = "The source generator never emits reflection-based calls.")]
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AotAnalysis", "IL2026:AotAnalysis", Justification = "The source generator never emits reflection-based calls.")]
            get => _Product ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::NorreRo.Plugin.Shop.Product>)Options.GetTypeInfo(typeof(global::NorreRo.Plugin.Shop.Product));
        }
#pragma warning restore 0618

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::NorreRo.Plugin.Shop.Product> Create_Product(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::NorreRo.Plugin.Shop.Product>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::NorreRo.Plugin.Shop.Product> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::NorreRo.Plugin.Shop.Product>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::NorreRo.Plugin.Shop.Product
                    {
                        Id = (long)args[0],
                        Slug = (string)args[1],
                        Title = (string)args[2],
                        Summary = (string)args[3],
                        DescriptionHtml = (string)args[4],
                        Image = (string)args[5],
                        GalleryJson = (string)args[6],
                        VariantOptions = (string)args[7],
                        Kind = (string)args[8],
                        PriceCents = (long)args[9],
                        CompareCents = (long)args[10],
                        TaxBp = (int)args[11],
                        Sku = (string)args[12],
                        Gtin = (string)args[13],
                        TrackStock = (bool)args[14],
                        Stock = (long)args[15],
                        WeightGrams = (int)args[16],
                        Category = (string)args[17],
                        ExtraCategories = (string)args[18],
                        SeoTitle = (string)args[19],
                        SeoDescription = (string)args[20],
                        Tags = (string)args[21],
                        Featured = (bool)args[22],
                        MaxPerOrder = (int)args[23],
                        PickupOnly = (bool)args[24],
                        Brand = (string)args[25],
                        ImageFocus = (string)args[26],
                        Active = (bool)args[27],
                        Sort = (int)args[28],
                        CreatedUtc = (global::System.DateTime)args[29],
                        UpdatedUtc = (global::System.DateTime)args[30]
                    },
                    PropertyMetadataInitializer = _ => ProductPropInit(options),
                    ConstructorParameterMetadataInitializer = ProductCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::NorreRo.Plugin.Shop.Product).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null)!,
                    SerializeHandler = ProductSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
