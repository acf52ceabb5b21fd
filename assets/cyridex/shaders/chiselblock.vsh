#version 330 core
// CyriDex: merged chiseled-block parts. Vertices are region-relative; origin is the region's
// corner minus the camera position, so the view matrix is the camera-at-origin one.
layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
layout(location = 2) in vec4 rgbaLightIn;

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;
uniform vec3 origin;

out vec2 uv;
out vec4 light;

void main()
{
    gl_Position = projectionMatrix * modelViewMatrix * vec4(vertexPositionIn + origin, 1.0);
    uv = uvIn;
    // Block and neighbour light baked into the vertex colour by the capture.
    light = rgbaLightIn;
}
