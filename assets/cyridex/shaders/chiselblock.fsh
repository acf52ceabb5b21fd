#version 330 core
// CyriDex: one atlas page per part; opaque materials only, so cut-out texels are discarded.
uniform sampler2D tex;

in vec2 uv;
in vec4 light;

layout(location = 0) out vec4 outColor;

void main()
{
    vec4 texel = texture(tex, uv);
    if (texel.a < 0.5) discard;
    // Sunlight sits in alpha, block light in rgb: the brighter of the two lights the texel.
    outColor = vec4(texel.rgb * max(light.rgb, vec3(light.a)), 1.0);
}
